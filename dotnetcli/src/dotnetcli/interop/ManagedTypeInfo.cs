/*
 * Captures a System.Type in a blittable struct that a native caller can read field by field. A GC
 * handle keeps the Type reachable and lets Value return it. The namespace and a short display name
 * go into CharPtr fields, and every classification flag is computed once in the constructor. Array
 * types also get an unmanaged buffer of per-level ranks: ArrayRanksPtr points to it, NumArrayRanks
 * is its length and JaggedNumDims is the sum of its ranks. Instances are built only through Alloc.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
namespace dotnetcli.interop {
    /** class to hold type info */
    public readonly struct ManagedTypeInfo {
        public readonly GCHandle Handle;
        public readonly CharPtr Namespace;
        public readonly CharPtr Name;
        public readonly UInt64 NumGenericArguments;
        public readonly UInt64 JaggedNumDims;
        public readonly unsafe UInt64* ArrayRanksPtr;
        public readonly UInt64 NumArrayRanks;
        public readonly System.TypeCode TypeTypeCode;
        public readonly UnmanagedBool IsValueType;
        public readonly UnmanagedBool IsAbstract;
        public readonly UnmanagedBool IsInterface;
        public readonly UnmanagedBool IsEnum;
        public readonly UnmanagedBool IsFlagsEnum;
        public readonly UnmanagedBool IsImport;
        public readonly UnmanagedBool IsDelegateType;
        public readonly UnmanagedBool IsNullableType;
        public readonly UnmanagedBool IsDictionaryType;
        public readonly UnmanagedBool IsArray;
        public readonly UnmanagedBool IsJaggedArray;
        public readonly UnmanagedBool IsMultiDimJaggedArray;
        public readonly UnmanagedBool IsGenericType;
        public readonly UnmanagedBool IsGenericTypeDefinition;
        public readonly UnmanagedBool IsGenericParameter;
        public readonly UnmanagedBool IsByRef;
        public readonly UnmanagedBool IsPointer;
        public readonly UnmanagedBool IsStatic;
        public readonly UnmanagedBool HasElementType;
        public readonly UnmanagedBool IsExactlySystemObject;
        public readonly UnmanagedBool IsExactlySystemEnum;
        public readonly UnmanagedBool IsExactlySystemValueType;
        public readonly UnmanagedBool HasGuid;
        public readonly UnmanagedBool ImplementsIDictionary;

        /// <summary>
        /// Starts from Type.ToString, cuts the leading namespace and dot, then removes the
        /// bracketed parameter list from an open generic. For example,
        /// System.Collections.Generic.List`1[T] becomes List`1[T] and then List`1, while a
        /// constructed List`1[System.Int32] keeps its brackets.
        /// </summary>
        private static ReadOnlySpan<char> GetSimpleName(System.Type type)
        {
            var simpleName = type.ToString().AsSpan();

            // Remove the namespace from the simpleName.
            if (!type.IsGenericParameter && type.Namespace != null && type.Namespace.Length > 0)
            {
                // Generic parameters are excluded because their ToString is just the parameter
                // name, such as T, with no namespace prefix to cut; the +1 covers the dot after
                // the namespace.
                int namespaceLength = type.Namespace.Length + 1;
                int nameStart = simpleName.IndexOf(type.Namespace) + namespaceLength;
                simpleName = simpleName.Slice(nameStart, simpleName.Length - nameStart);
            }

            // Remove unneeded characters from the name of an open generic type.
            if (type.IsGenericType && !type.IsConstructedGenericType)
            {
                var leftBracketIndex = simpleName.IndexOf('[');
                var rightBracketIndex = simpleName.IndexOf(']');
                var firstPart = simpleName.Slice(0, leftBracketIndex);
                var secondPart = simpleName.Slice(rightBracketIndex + 1, simpleName.Length - (rightBracketIndex + 1));
                simpleName = new string(firstPart) + new string(secondPart);
            }

            return simpleName;
        }

        private unsafe ManagedTypeInfo(System.Type type) {
            // keep a reference to the type so that the GC does not collect it
            Handle = GCHandle.Alloc(type);
            Namespace = CharPtr.Alloc(type.Namespace);
            Name = CharPtr.Alloc(GetSimpleName(type));
            NumGenericArguments = type.IsGenericType ? (uint)type.GetGenericArguments().Length : 0;
            TypeTypeCode = Type.GetTypeCode(type);
            IsValueType = type.IsValueType;
            IsAbstract = type.IsAbstract;
            IsInterface = type.IsInterface;
            IsEnum = type.IsEnum;
            IsFlagsEnum = type.IsEnum ? type.GetCustomAttribute<FlagsAttribute>() != null : false;
            IsImport = type.IsImport;
            IsDelegateType = typeof(Delegate).IsAssignableFrom(type);
            // True both for the open Nullable<> definition and for closed forms such as int?,
            // whose underlying type is non-null.
            IsNullableType = type == typeof(Nullable<>) || Nullable.GetUnderlyingType(type) != null;
            Type genericTypeDef = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            // Compares the generic definition, so Dictionary<string,int> matches but a class
            // derived from Dictionary does not; ImplementsIDictionary below tests assignability to
            // the non-generic IDictionary, also on the definition.
            IsDictionaryType = genericTypeDef == typeof(Dictionary<,>) ||
                               genericTypeDef == typeof(IDictionary<,>) ||
                               genericTypeDef == typeof(IReadOnlyDictionary<,>) ||
                               genericTypeDef == typeof(System.Collections.IDictionary);
            ImplementsIDictionary = genericTypeDef.IsAssignableTo(typeof(System.Collections.IDictionary));
            IsArray = type.IsArray;
            // True when the element type is itself an array, as in int[][]; a type with no element
            // type yields false.
            IsJaggedArray = type.GetElementType()?.IsArray ?? false;

            // Allocate space for the ranks of the nested levels of the jagged array.
            if (IsJaggedArray)
            {
                System.Type arrayType = type;
                IsMultiDimJaggedArray = false;
                JaggedNumDims = 0;

                List<UInt64> ranks = new List<UInt64>();
                // Walks each array level from the outside in. For int[][,] the ranks are 1 then 2,
                // so NumArrayRanks is 2, JaggedNumDims is 3, and IsMultiDimJaggedArray is true
                // because one level has a rank other than 1.
                while (arrayType.IsArray)
                {
                    UInt64 currentRank = (uint)arrayType.GetArrayRank();
                    if (currentRank != 1)
                    {
                        IsMultiDimJaggedArray = true;
                    }
                    JaggedNumDims += currentRank;

                    ranks.Add(currentRank);
                    arrayType = arrayType.GetElementType()!;
                }
                NumArrayRanks = (uint)ranks.Count;
                // Eight bytes per UInt64 rank in unmanaged memory, which the GC does not reclaim.
                ArrayRanksPtr = (UInt64*)Marshal.AllocHGlobal(8 * ranks.Count);
                for (int i = 0; i < ranks.Count; i++)
                {
                    *(ArrayRanksPtr + i) = ranks[i];
                }
            }
            else if (IsArray)
            {
                // A plain array is a single level whose rank is its dimension count, so int[,]
                // gives NumArrayRanks 1 and JaggedNumDims 2.
                NumArrayRanks = 1;
                JaggedNumDims = (uint)type.GetArrayRank();
                ArrayRanksPtr = (UInt64*)Marshal.AllocHGlobal(8);
                *ArrayRanksPtr = JaggedNumDims;
                IsMultiDimJaggedArray = false;
            }
            else
            {
                NumArrayRanks = 0;
                JaggedNumDims = 0;
                // Non-array types leave the buffer null with zero counts, so readers must check
                // NumArrayRanks before dereferencing.
                ArrayRanksPtr = null;
                IsMultiDimJaggedArray = false;
            }

            IsGenericType = type.IsGenericType;
            IsGenericTypeDefinition = type.IsGenericTypeDefinition;
            IsGenericParameter = type.IsGenericParameter;
            IsByRef = type.IsByRef;
            IsPointer = type.IsPointer;
            // Static classes appear in metadata as both abstract and sealed.
            IsStatic = type.IsAbstract && type.IsSealed;
            HasElementType = type.HasElementType;
            IsExactlySystemObject = type == typeof(object);
            IsExactlySystemValueType = type == typeof(ValueType);
            IsExactlySystemEnum = type == typeof(Enum);
            HasGuid = type.GUID != Guid.Empty;
        }

        public Type? Value {
            get {
                // A default struct has no handle, so Value returns null instead of throwing.
                if (Handle != default)
                    return (Type)Handle.Target!;
                return null;
            }
        }

        public static ManagedTypeInfo Alloc(System.Type type) {
            return new ManagedTypeInfo(type);
        }
    }
}
