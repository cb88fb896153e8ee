using System;

namespace MathWorks.MIDELOR.Types.SafeHandles
{
    /// <summary>
    /// MidelorHandle represents a unique 64-bit handle that enables reliable communication
    /// between .NET and MIDELOR.  By using \a ulong the .NET GC will never attempt to collect
    /// this as a potential GC root.  Instead we communicate object identity using this \a ulong.
    /// 
    /// Zero represents an invalid handle (nullptr). The engine will never emit a zero as a valid handle.
    /// </summary>
    internal readonly struct MidelorHandle
    {
        /// <summary>
        /// Zero means no valid handle, and a default-constructed struct always holds zero.
        /// </summary>
        public readonly ulong Pointer;
    }
}
