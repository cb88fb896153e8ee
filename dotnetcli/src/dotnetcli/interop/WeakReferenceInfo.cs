/*
 * Holds a GC handle to a WeakReference object so native code can keep it and pass it back; the
 * handle roots the WeakReference itself, not its target. Value returns it, or null for a default
 * struct, and Free releases it.
 */
using System.Runtime.InteropServices;
namespace dotnetcli.interop
{
    public readonly struct WeakReferenceInfo
    {
        public readonly GCHandle Handle;
        private WeakReferenceInfo(System.WeakReference weakref)
        {
            Handle = GCHandle.Alloc(weakref);
        }

        public void Free()
        {
            if (Handle == default) return;
            Handle.Free();
        }

        public System.WeakReference? Value
        {
            get
            {
                if (Handle != default)
                    return (System.WeakReference)Handle.Target!;
                return null;
            }
        }

        public static WeakReferenceInfo Alloc(System.WeakReference weakref)
        {
            return new WeakReferenceInfo(weakref);
        }

    }
}
