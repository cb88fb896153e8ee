using System;

namespace MathWorks.MIDELOR.Interface
{
    /// <summary>
    /// Carries a native exception out of a delegate that native code implements. Only the pointer
    /// to the native exception travels; ManagedExceptionInfo hands it back so that native code can
    /// rethrow the original.
    /// </summary>
    public class UnmanagedDelegateException : Exception
    {
        public IntPtr ExceptionPtrPtr { get; }

        public UnmanagedDelegateException(IntPtr exceptionPtrPtr)
        {
            ExceptionPtrPtr = exceptionPtrPtr;
        }
    }
}
