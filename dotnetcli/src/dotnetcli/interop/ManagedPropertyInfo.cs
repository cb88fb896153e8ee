/*
 * Wraps a reflected property in a blittable struct that native callers can read. A GC handle keeps
 * the PropertyInfo reachable. The property's names go into CharPtr fields and its accessor flags
 * into UnmanagedBool fields. Alloc builds the struct, Value recovers the PropertyInfo, and Free
 * releases the handle and the three strings.
 */
using System.Runtime.InteropServices;
using System.Reflection;
/** class to hold property info */
namespace dotnetcli.interop {
    public readonly struct ManagedPropertyInfo {
        public readonly GCHandle Handle;
        public readonly CharPtr Name;
        public readonly CharPtr PropertyTypeNamespace;
        public readonly CharPtr PropertyTypeName;
        public readonly UnmanagedBool IsStatic; 
        public readonly UnmanagedBool IsAbstract;
        public readonly UnmanagedBool IsIndexedProperty;
        public readonly UnmanagedBool HasPublicGetter;
        public readonly UnmanagedBool HasPublicSetter;

        private ManagedPropertyInfo(PropertyInfo prop) {
            Handle = GCHandle.Alloc(prop);
            Name = CharPtr.Alloc(prop.Name);
            PropertyTypeNamespace = CharPtr.Alloc(prop.PropertyType.Namespace);
            PropertyTypeName = CharPtr.Alloc(prop.PropertyType.Name);
            // Takes the static flag from the getter and falls back to the setter for set-only
            // properties; with neither accessor the flag is false.
            IsStatic = prop.GetMethod?.IsStatic ?? prop.SetMethod?.IsStatic ?? false;
            IsAbstract = prop.GetMethod?.IsAbstract ?? prop.SetMethod?.IsAbstract ?? false;
            IsIndexedProperty = prop.GetIndexParameters().Length > 0;
            HasPublicGetter = prop.GetMethod?.IsPublic ?? false;
            HasPublicSetter = prop.SetMethod?.IsPublic ?? false;
        }
        public void Free() {
            // A default struct holds no handle or strings, so it is skipped; Free should still run
            // only once per Alloc, since copies share the same handle.
            if (Handle == default) return;
            Handle.Free();
            Name.Free();
            PropertyTypeNamespace.Free();
            PropertyTypeName.Free();
        }

        public PropertyInfo? Value {
            get {
                if (Handle != default)
                    return (PropertyInfo)Handle.Target!;
                return null;
            }
        }

        public static ManagedPropertyInfo Alloc(PropertyInfo prop) {
            return new ManagedPropertyInfo(prop);
        }
    }
}
