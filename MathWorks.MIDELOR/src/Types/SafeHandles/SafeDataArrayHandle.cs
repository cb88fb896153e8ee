/*
 * Base for the data-array SafeHandles: it names the native library that the DllImport declarations
 * load, turns native status codes into exceptions, and allocates a shared 1x1 dimensions array
 * once.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MathWorks.MIDELOR.Types.SafeHandles
{
    abstract class SafeDataArrayHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public const string LibMidelorDataArray = "libMidelorDataArray";

        public static unsafe ulong* ScalarDims1x1;

        public SafeDataArrayHandle() : base(true)
        {
        }

        protected static void ThrowOnException(DataArrayExceptionType exception)
        {
            if (exception != DataArrayExceptionType.NO_EXCEPTION)
            {
                throw Exceptions.MIDELORException.FromDataArrayExceptionType(exception);
            }
        }

        unsafe static SafeDataArrayHandle()
        {
            
            // Two ulongs, both set to 1, are placed in unmanaged memory, so the pointer stays
            // valid without pinning.
            ScalarDims1x1 = (ulong*)Marshal.AllocHGlobal(sizeof(ulong) * 2);
            *ScalarDims1x1 = 1;
            ScalarDims1x1[1] = 1;
        }
    }
}
