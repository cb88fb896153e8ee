/*
 * Pins a managed array so native code can read its elements in place. It exposes the address of
 * the first element, the total element count and an unmanaged buffer of per-dimension lengths.
 * Free unpins the array and releases that buffer.
 */
using System;
using System.Runtime.InteropServices;
namespace dotnetcli.interop {
    /// <summary>
    /// A wrapper around array data in C#.
    /// </summary>
    public readonly struct PinnedArrayInfo {
        public readonly GCHandle Handle;
        public readonly unsafe UInt64* Dimensions;
        public readonly UInt64 NumDimensions;
        public readonly UInt64 NumberOfElements;
        public readonly IntPtr PtrToFirstElement;

        private unsafe PinnedArrayInfo(Array array) {
            // allocate and pin the object
            Handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            PtrToFirstElement = Handle.AddrOfPinnedObject();
            this.NumberOfElements = (UInt64)(array.LongLength);
            this.NumDimensions = (UInt64)array.Rank;
            this.Dimensions = (UInt64*)Marshal.AllocHGlobal(array.Rank * 8);
            for (var i = 0; i < array.Rank; i++) {
                *(Dimensions + i) = (UInt64)array.GetLongLength(i);
            }
        }

        public unsafe void Free() {
            if (Handle == default) return;
            Handle.Free();
            Marshal.FreeHGlobal((IntPtr)Dimensions);
        }

        public static PinnedArrayInfo Alloc(Array array) {
            return new PinnedArrayInfo(array);
        }
    }
}
