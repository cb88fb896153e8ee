/*
 * Converts between managed objects and pointers used by a native library, in both directions. Each
 * wrapper packs or receives a ManagedObjectInfo record and calls the native entry point with a
 * callback that captures any error text. Once the call returns, any captured text is rethrown as
 * an Exception.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security;
using MathWorks.MIDELOR.Interface;
using d = dotnetcli.interop;

namespace dotnetcli
{
    public class DeployedDataConversion
    {
        [DllImport("dotnet_mcos", 
            EntryPoint = "getMxArrayFromObject",
            CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr getMxArrayFromObject(ref d.ManagedObjectInfo objectInfo, ErrorCallback callback);

        [DllImport("dotnet_mcos", 
            EntryPoint = "getObjectFromMxArray",
            CallingConvention = CallingConvention.Cdecl)]
        static extern void getObjectFromMxArray(IntPtr mxarray, ref d.ManagedObjectInfo objectInfo, ErrorCallback callback);

        public static IntPtr GetMxArrayFromObject(object data)
        {
            d.ManagedObjectInfo objectInfo = d.ManagedObjectInfo.Alloc(data);
            string errorMsg = null;
            // The native side reports failure by calling back with an ANSI string. The lambda only
            // stores it in errorMsg, so the throw happens in managed code after the native call
            // has returned rather than inside the callback.
            var mxArray = getMxArrayFromObject(ref objectInfo, (errorString) => errorMsg = Marshal.PtrToStringAnsi(errorString));
            if (errorMsg != null)
            {
                throw new Exception(errorMsg);
            }
            return mxArray;
        }

        public static object GetObjectFromMxArray(IntPtr mxData)
        {
            // A zero pointer maps to null without calling into native code.
            if(mxData == IntPtr.Zero)
            {
                return null;
            }

            d.ManagedObjectInfo info = new d.ManagedObjectInfo();
            string errorMsg = null;
            getObjectFromMxArray(mxData, ref info, (errorString) => errorMsg = Marshal.PtrToStringAnsi(errorString));
            if (errorMsg != null)
            {
                throw new Exception(errorMsg);
            }
            return info.Value;
        }

        public delegate void ErrorCallback(IntPtr errorString);
    }
}
