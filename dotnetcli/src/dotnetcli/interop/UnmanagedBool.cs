/*
 * Gives bool a fixed one-byte layout, 0 for false and 1 for true, so it can sit in blittable
 * interop structs, with implicit conversions both ways.
 */
using System;
using System.Runtime.InteropServices;
namespace dotnetcli.interop {
    /// <summary>
    /// Blittable C# representation of a bool that marshals to a C/C++ bool
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public readonly struct UnmanagedBool : IEquatable<UnmanagedBool> {
        [FieldOffset(0)]
        readonly byte Value;

        public UnmanagedBool(bool value) {
            Value = value ? (byte)1 : (byte)0;
        }

        /// <summary>
        /// Any nonzero byte reads as true, and equality and hashing go through this conversion, so
        /// two true values compare equal whatever their byte.
        /// </summary>
        public static implicit operator bool(UnmanagedBool value) => value.Value != 0;
        public static implicit operator UnmanagedBool(bool value) => new UnmanagedBool(value);

        public static bool operator ==(UnmanagedBool left, UnmanagedBool right) => left.Equals(right);
        public static bool operator !=(UnmanagedBool left, UnmanagedBool right) => !left.Equals(right);

        public bool Equals(UnmanagedBool other) => (bool)this == (bool)other;

        public override bool Equals(object? obj) {
            return obj != null && obj is UnmanagedBool other && Equals(other);
        }

        public override int GetHashCode() => ((bool)this).GetHashCode();
    }
}
