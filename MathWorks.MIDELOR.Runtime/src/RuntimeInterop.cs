/*
 * Starts an engine function call through native code and returns a task that native callbacks
 * complete later. FevalWithCompletion builds a FevalTaskBuilder that holds the writers, the token
 * and delegates for destroying and cancelling the native task handle. It then copies the function
 * name and the raw argument handles into unmanaged memory, calls the native entry point and stores
 * the returned task handle in the builder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types;
using MathWorks.MIDELOR.Types.SafeHandles;

namespace MathWorks.MIDELOR.Runtime
{
    internal static partial class RuntimeInterop
    {
        /// <summary>
        /// Starts the call and returns at once; the builder's callbacks complete the task. The
        /// engine takes its own copies of the arguments, so they need to stay alive only for the
        /// native call, and a null writer discards its text.
        /// </summary>
        internal static Task<ArrayImplHandle[]> FevalWithCompletion(MidelorHandle mvmHandle, string function, int nargout, ArrayImplHandle[] args,
            TextWriter output, TextWriter error, CancellationToken cancelToken)
        {
            // The builder receives the native destroy and cancel functions as lambdas before any
            // task handle exists; the handle is assigned only after the native call returns.
            var builder = new FevalTaskBuilder(output ?? TextWriter.Null, error ?? TextWriter.Null, cancelToken,
                taskHandle => cppsharedlib_destroy_task_handle(taskHandle),
                (taskHandle, allowInterruption) => cppsharedlib_cancel_feval_with_completion(taskHandle, allowInterruption));

            IntPtr functionPtr = Marshal.StringToHGlobalUni(function);
            // Math.Max keeps the allocation non-empty: with no arguments it still takes
            // IntPtr.Size bytes, while a count of 0 is passed.
            IntPtr argsPtr = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(args.Length, 1));
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Slot i sits at byte offset i * IntPtr.Size, so on a 64-bit process the third
                    // handle goes at offset 16.
                    Marshal.WriteIntPtr(argsPtr, i * IntPtr.Size, args[i].DangerousGetHandle());
                }

                IntPtr errPtr;
                builder.TaskHandle = cppsharedlib_feval_with_completion_nothrow(mvmHandle, functionPtr, (ulong)nargout, false, argsPtr, (ulong)args.Length,
                    builder.SuccessCallback, builder.ExceptionCallback, FevalTaskBuilder.ContextPtr, FevalTaskBuilder.OutputPtr, FevalTaskBuilder.ErrorPtr,
                    builder.WriteCallback, builder.DeleteCallback, out errPtr);
                // Keeps the array, and with it the handle objects, reachable until the native call
                // returns, so the raw pointers written into argsPtr stay valid for that call.
                GC.KeepAlive(args);
                // A non-zero errPtr is read as a UTF-16 message and becomes a MIDELORException, so
                // builder.Task is not returned.
                if (errPtr != IntPtr.Zero)
                {
                    throw new MIDELORException($"Failed to call MIDELOR function {function}: {Marshal.PtrToStringUni(errPtr)}");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(functionPtr);
                Marshal.FreeHGlobal(argsPtr);
            }

            return builder.Task;
        }
    }
}
