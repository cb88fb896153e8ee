/*
 * Defines fixed-layout structs that carry managed objects and reflection results across a native
 * boundary. Each record keeps its subject alive through a GCHandle and copies the names it needs
 * into unmanaged UTF-16 buffers through CharPtr. It also precomputes flags as plain fields.
 * Records are created through their static Alloc methods and read back through Value, and where a
 * record has a Free method, that call releases its handle and buffers. ManagedObjectInfo also
 * stores primitives inline in an eight-byte slot, strings as a CharPtr and other objects as a
 * handle, chosen by their TypeCode.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security;

using System.Text.RegularExpressions;
using MathWorks.MIDELOR.Interface;

namespace dotnetcli
{
    namespace interop
    {
        /// <summary>
        /// Wraps one pointer to a null-terminated UTF-16 buffer in unmanaged memory. With its
        /// single field at offset 0, the struct has the size of IntPtr, which lets
        /// ManagedObjectInfo keep one in its eight-byte value slot. A default CharPtr holds a zero
        /// pointer and stands for a null string.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public readonly struct CharPtr
        {
            [FieldOffset(0)]
            readonly IntPtr Ptr;

            CharPtr(string str)
            {
                // Copies the whole string, including any embedded null chars, and appends a
                // terminator.
                Ptr = Marshal.StringToHGlobalUni(str);
            }

            unsafe CharPtr(ReadOnlySpan<char> str)
            {
                // An empty span still gets a real buffer holding only the terminator, so it yields
                // a nonzero pointer, unlike the zero pointer of a null string.
                if (str.IsEmpty)
                {
                    Ptr = Marshal.StringToHGlobalUni(String.Empty);
                    return;
                }

                // One extra char is allocated for the terminator: a two-char span such as "ab"
                // allocates 3 * 2 = 6 bytes, and the last char is set to zero.
                Ptr = Marshal.AllocHGlobal((str.Length + 1) * sizeof(char));
                var span = new Span<char>((void*)Ptr, str.Length + 1);
                str.CopyTo(span);
                span[str.Length] = (char)0;
            }

            public void Free()
            {
                // Zero means nothing was allocated, from a null string or a default value. Ptr is
                // readonly and is not cleared here, and copies of a CharPtr share one buffer, so
                // the buffer must be freed through exactly one copy, once.
                if (Ptr == IntPtr.Zero)
                {
                    return;
                }
                Marshal.FreeHGlobal(Ptr);
            }

            public string Value
            {
                get
                {
                    if (Ptr == IntPtr.Zero)
                    {
                        return null;
                    }
                    // Reads only up to the first null char, so embedded nulls cut the result
                    // short. GetValue reads a given length instead.
                    return Marshal.PtrToStringUni(Ptr);
                }
            }

            public string GetValue(int len)
            {
                if (Ptr == IntPtr.Zero)
                {
                    return null;
                }
                // Reads exactly len chars, whatever nulls lie in between. For a buffer holding
                // "a\0b", GetValue(3) returns all three chars while Value returns "a".
                return Marshal.PtrToStringUni(Ptr, len);
            }

            public static CharPtr Alloc(string str)
            {
                // Clients don't need to worry about allocation failures. For non-null strings, Marshal.StringToHGlobalUni will return unique addresses holding copies of the string.
                if (str == null)
                {
                    // A null string maps to a zero pointer, which Value turns back into null and
                    // Free skips.
                    return new CharPtr();
                }
                return new CharPtr(str);
            }

            public static CharPtr Alloc(ReadOnlySpan<char> str)
            {
                // Clients don't need to worry about allocation failures. Marshal.AllocHGlobal will return unique addresses holding copies of the string.
                return new CharPtr(str);
            }
        }
        /// <summary>
        /// Describes one assembly for native code. It holds a handle to the Assembly and copies of
        /// its full name, simple name and file location. It also records whether its load context
        /// is collectible and whether its location lies under a shared framework directory.
        /// </summary>
        public readonly struct ManagedAssemblyInfo
        {
            public readonly GCHandle Handle;
            public readonly CharPtr FullName;
            public readonly CharPtr ShortName;
            public readonly CharPtr Location;
            public readonly UnmanagedBool IsCollectible;
            public readonly UnmanagedBool IsBCL;

            ManagedAssemblyInfo(Assembly assembly)
            {
                Handle = GCHandle.Alloc(assembly);
                var name = assembly.GetName();
                FullName = CharPtr.Alloc(name.FullName);
                ShortName = CharPtr.Alloc(name.Name);
                Location = CharPtr.Alloc(assembly.Location);
                // GetLoadContext can yield null, in which case the assembly counts as not
                // collectible.
                IsCollectible = AssemblyLoadContext.GetLoadContext(assembly)?.IsCollectible ?? false;
                // An assembly loaded from memory has an empty Location, which cannot match, so it
                // is not marked as BCL.
                IsBCL = bclRegex.IsMatch(assembly.Location);
            }

            public void Free()
            {
                // A default record has no handle and no buffers. The name buffers are freed only
                // when a handle exists, since the constructor allocates them together.
                if (Handle == default)
                {
                    return;
                }
                Handle.Free();
                FullName.Free();
                ShortName.Free();
                Location.Free();
            }

            /// <summary>
            /// Returns null for a default record instead of reading an unallocated handle.
            /// </summary>
            public Assembly Value => (Handle != default) ? (Assembly)Handle.Target : null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedAssemblyInfo Alloc(Assembly assembly)
            {
                return new ManagedAssemblyInfo(assembly);
            }

            /// <summary>
            /// On Windows the backslash is escaped once for the regex, giving a regex that matches
            /// one literal backslash.
            /// </summary>
            static readonly string sepRegex = Path.DirectorySeparatorChar == '\\' ? @"\\" : new string(Path.DirectorySeparatorChar, 1);
            /// <summary>
            /// These static initializers run in declaration order and each one reads the ones above
            /// it, so reordering them would build the regex from unset strings.
            /// </summary>
            static readonly string notsepRegex = "[^" + sepRegex + "]";
            static readonly string frameworkRegex = $@"{notsepRegex}*\.App";
            /// <summary>
            /// Matches a separator, the directory name shared, a directory name ending in .App, and
            /// another separator, anywhere in the path. On Linux,
            /// /usr/share/dotnet/shared/Microsoft.NETCore.App/x/System.Runtime.dll matches at
            /// /shared/Microsoft.NETCore.App/.
            /// </summary>
            static readonly Regex bclRegex = new Regex($@"{sepRegex}shared{sepRegex}{frameworkRegex}{sepRegex}");
        }

        /// <summary>
        /// Carries a handle to a constructor and its parameter count. It owns no string buffers, so
        /// Free only releases the handle.
        /// </summary>
        public readonly struct ManagedConstructorInfo
        {
            public readonly GCHandle Handle;
            public readonly ulong NumParameters;

            ManagedConstructorInfo(ConstructorInfo ctor)
            {
                Handle = GCHandle.Alloc(ctor);
                NumParameters = (ulong)ctor.GetParameters().Length;
            }

            public void Free()
            {
                if (Handle == default)
                {
                    return;
                }
                Handle.Free();
            }

            public ConstructorInfo Value => (Handle != default) ? (ConstructorInfo)Handle.Target : null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedConstructorInfo Alloc(ConstructorInfo ctor)
            {
                return new ManagedConstructorInfo(ctor);
            }
        }

        /// <summary>
        /// Carries a handle to an event and a copy of its name, and Free releases both.
        /// </summary>
        public readonly struct ManagedEventInfo
        {
            public readonly GCHandle Handle;
            public readonly CharPtr Name;

            ManagedEventInfo(EventInfo info)
            {
                Handle = GCHandle.Alloc(info);
                Name = CharPtr.Alloc(info.Name);
            }

            public void Free()
            {
                if (Handle == default)
                {
                    return;
                }
                Handle.Free();
                Name.Free();
            }

            public EventInfo Value => (Handle != default) ? (EventInfo)Handle.Target : null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedEventInfo Alloc(EventInfo info)
            {
                return new ManagedEventInfo(info);
            }
        }

        /// <summary>
        /// Describes an exception for native code in one of two forms. For
        /// UnmanagedDelegateException it carries only that exception's ExceptionPtrPtr. For any
        /// other exception it holds a handle, copies of its text properties, a UTF-8 copy of the
        /// message, and flags taken from its Data and type.
        /// </summary>
        public readonly unsafe struct ManagedExceptionInfo
        {
            public readonly GCHandle Handle;
            public readonly CharPtr Message;
            public readonly CharPtr Source;
            public readonly CharPtr StackTrace;
            public readonly CharPtr HelpLink;
            public readonly CharPtr TypeFullName;
            public readonly byte* MessageUtf8;
            public readonly IntPtr ExceptionPtrPtrIfUnmanaged;
            public readonly UnmanagedBool MightBeUserAccessingGAC;
            public readonly UnmanagedBool MightBeUserCallingRemovedAPI;
            public readonly UnmanagedBool IsFromDuplicateAssembly;

            ManagedExceptionInfo(Exception exception)
            {
                // This branch allocates nothing and leaves Handle default, so Value returns null
                // for such a record.
                if (exception is MathWorks.MIDELOR.Interface.UnmanagedDelegateException unmanaged)
                {
                    Handle = default;
                    Message = default;
                    Source = default;
                    StackTrace = default;
                    HelpLink = default;
                    TypeFullName = default;
                    MightBeUserAccessingGAC = false;
                    MightBeUserCallingRemovedAPI = false;
                    MessageUtf8 = null;
                    ExceptionPtrPtrIfUnmanaged = unmanaged.ExceptionPtrPtr;
                    IsFromDuplicateAssembly = false;
                    return;
                }

                // Source, StackTrace and HelpLink may be null, in which case the matching CharPtr
                // holds a zero pointer.
                Handle = GCHandle.Alloc(exception);
                Message = CharPtr.Alloc(exception.Message);
                Source = CharPtr.Alloc(exception.Source);
                StackTrace = CharPtr.Alloc(exception.StackTrace);
                HelpLink = CharPtr.Alloc(exception.HelpLink);
                TypeFullName = CharPtr.Alloc(exception.GetType().FullName);
                // True only when Data holds exactly this one entry; an exception carrying this key
                // plus any other entry is not flagged.
                MightBeUserAccessingGAC = (exception.Data.Count == 1) && exception.Data.Contains("MightBeUserAccessingGAC");
                // Also true for subclasses of PlatformNotSupportedException, since the is test
                // matches derived types.
                MightBeUserCallingRemovedAPI = exception is PlatformNotSupportedException;
                // A UTF-8 copy of the message for native code; this record has no Free
                // method, so this buffer and the handle are released elsewhere, if at all.
                var messageUtf8 = System.Text.Encoding.UTF8.GetBytes(exception.Message + "\0");
                // The byte count includes the appended terminator, so the message "ab" becomes 3
                // bytes, the last one zero.
                MessageUtf8 = (byte*)Marshal.AllocHGlobal(messageUtf8.Length);
                messageUtf8.CopyTo(new Span<byte>(MessageUtf8, messageUtf8.Length));
                ExceptionPtrPtrIfUnmanaged = IntPtr.Zero;
                // This uses the same exactly-one-entry rule as MightBeUserAccessingGAC, so at most
                // one of the two Data flags can be true.
                IsFromDuplicateAssembly = (exception.Data.Count == 1) && exception.Data.Contains("IsFromDuplicateAssembly");
            }

            public Exception Value => (Handle != default) ? (Exception)Handle.Target : null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedExceptionInfo Alloc(Exception exception)
            {
                return new ManagedExceptionInfo(exception);
            }
        }

        /// <summary>
        /// Carries a handle to a field, its name, and the namespace and simple name of its declared
        /// type. It also records whether the field is static or init-only.
        /// </summary>
        public readonly struct ManagedFieldInfo
        {
            public readonly GCHandle Handle;
            public readonly CharPtr Name;
            public readonly CharPtr FieldTypeNamespace;
            public readonly CharPtr FieldTypeName;
            public readonly UnmanagedBool IsStatic;
            public readonly UnmanagedBool IsInitOnly;

            ManagedFieldInfo(FieldInfo field)
            {
                Handle = GCHandle.Alloc(field);
                Name = CharPtr.Alloc(field.Name);
                // Namespace is null for a type declared outside any namespace, which leaves
                // FieldTypeNamespace as a zero pointer.
                FieldTypeNamespace = CharPtr.Alloc(field.FieldType.Namespace);
                FieldTypeName = CharPtr.Alloc(field.FieldType.Name);
                IsStatic = field.IsStatic;
                IsInitOnly = field.IsInitOnly;
            }

            public void Free()
            {
                if (Handle == default)
                {
                    return;
                }
                Handle.Free();
                Name.Free();
                FieldTypeNamespace.Free();
                FieldTypeName.Free();
            }

            public FieldInfo Value => (Handle != default) ? (FieldInfo)Handle.Target : null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedFieldInfo Alloc(FieldInfo field)
            {
                return new ManagedFieldInfo(field);
            }
        }

        /// <summary>
        /// Carries a handle to a method, its name, its generic argument count and flags describing
        /// its kind. Free releases the handle and the name.
        /// </summary>
        public readonly struct ManagedMethodInfo
        {
            public readonly GCHandle Handle;
            public readonly CharPtr Name;
            public readonly ulong NumGenericArguments;
            public readonly UnmanagedBool IsStatic;
            public readonly UnmanagedBool IsAbstract;
            public readonly UnmanagedBool IsOperator;
            public readonly UnmanagedBool IsGenericMethod;
            public readonly UnmanagedBool IsGenericMethodDefinition;
            public readonly UnmanagedBool IsVoid;

            ManagedMethodInfo(MethodInfo method)
            {
                Handle = GCHandle.Alloc(method);
                Name = CharPtr.Alloc(method.Name);
                IsStatic = method.IsStatic;
                IsAbstract = method.IsAbstract;
                // Operators are special-name methods whose names start with op_, such as
                // op_Addition. Accessors like get_Item are special-name too but fail the prefix
                // test.
                IsOperator = method.IsSpecialName && method.Name.StartsWith("op_");
                IsGenericMethod = method.IsGenericMethod;
                IsGenericMethodDefinition = method.IsGenericMethodDefinition;
                IsVoid = method.ReturnType == typeof(void);
                // A closed generic method reports its type arguments and a generic definition
                // reports its type parameters, while a non-generic method gives 0.
                // Enumerable.Select<TSource,TResult> gives 2.
                NumGenericArguments = (ulong)(method.IsGenericMethod ? method.GetGenericArguments().Length : 0);
            }

            public void Free()
            {
                if (Handle == default)
                {
                    return;
                }
                Handle.Free();
                Name.Free();
            }

            public MethodInfo Value => (Handle != default) ? (MethodInfo)Handle.Target : null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedMethodInfo Alloc(MethodInfo method)
            {
                return new ManagedMethodInfo(method);
            }
        }

        /// <summary>
        /// Packs one managed value for native code, with ObjTypeCode telling how Bytes is filled:
        /// primitives inline, strings as a CharPtr, and other objects as a GCHandle. Arrays also
        /// get their dimensions, and enums keep a handle to their type so Value can rebuild them.
        /// </summary>
        public readonly unsafe struct ManagedObjectInfo
        {
            const string InvalidTypeCodeMessage = "Invalid System.TypeCode {0}";

            /// <summary>
            /// Slot reused by SetUnmanagedValue and GetUnmanagedValue for whichever type
            /// ObjTypeCode selects. Long, double and pointer-sized handles each fit within its
            /// eight bytes.
            /// </summary>
            public readonly long Bytes;
            public readonly GCHandle ObjectType;
            /// <summary>
            /// Holds the element count for arrays and the char count for strings, and 0 otherwise.
            /// Value uses the string length to read strings with embedded nulls intact.
            /// </summary>
            public readonly ulong NumelIfArrayOrString;
            /// <summary>
            /// Unmanaged array of NumDims lengths, one per rank of the outermost array. Free
            /// releases it in the TypeCode.Object case, which is the code of every array.
            /// </summary>
            public readonly ulong* DimsPtr;
            public readonly ulong NumDims;
            /// <summary>
            /// Sum of ranks down the element-type chain; for int[][,] it is 3.
            /// </summary>
            public readonly ulong NumJaggedDims;
            public readonly TypeCode ObjTypeCode;
            public readonly UnmanagedBool IsJaggedArray;
            public readonly UnmanagedBool IsMultiDimJaggedArray;
            public readonly UnmanagedBool IsSystemReflectionMissing;
            public readonly UnmanagedBool IsComObject;
            public readonly UnmanagedBool IsExactlySystem__ComObject;
            public readonly UnmanagedBool DoNotReleaseComObjectOnDestruction;
            public readonly UnmanagedBool AllocatedFromUnloadingAssembly;
            public readonly UnmanagedBool IsEnum;

            ManagedObjectInfo(object obj)
            {
                // Zeroed first because the switch below may leave it unset, as for DBNull and
                // Missing, and readers then see zero.
                Bytes = default;

                if (obj is Array array)
                {
                    NumelIfArrayOrString = (ulong)array.LongLength;
                    // Allocates one ulong per rank. A 2x3 int[,] gives NumDims 2, DimsPtr {2, 3}
                    // and NumelIfArrayOrString 6. A jagged int[4][] records only the outer length,
                    // giving NumDims 1 and DimsPtr {4}.
                    DimsPtr = (ulong*)Marshal.AllocHGlobal(array.Rank * sizeof(ulong));
                    NumDims = (ulong)array.Rank;

                    for (int i = 0; i < array.Rank; ++i)
                    {
                        DimsPtr[i] = (ulong)array.GetLongLength(i);
                    }

                    // An array counts as jagged when its element type is itself an array: int[][]
                    // is jagged, int[,] is not.
                    IsJaggedArray = array.GetType().GetElementType()?.IsArray ?? false;
                    IsMultiDimJaggedArray = false;
                    NumJaggedDims = 0;
                    // Walks from the array type through its element types while they are arrays,
                    // adding each level's rank. For int[][,] the levels have ranks 1 and 2, so
                    // NumJaggedDims is 3 and IsMultiDimJaggedArray is set. Any level of rank other
                    // than 1 sets the flag, the outer one included, so a plain int[,] sets it with
                    // NumJaggedDims 2.
                    for (var arrayType = array.GetType(); arrayType.IsArray; arrayType = arrayType.GetElementType())
                    {
                        var rank = (ulong)arrayType.GetArrayRank();
                        if (rank != 1)
                        {
                            IsMultiDimJaggedArray = true;
                        }

                        NumJaggedDims += rank;
                    }

                    IsSystemReflectionMissing = false;
                }
                else
                {
                    NumelIfArrayOrString = 0;
                    DimsPtr = default;
                    NumDims = 0;
                    IsJaggedArray = false;
                    IsMultiDimJaggedArray = false;
                    NumJaggedDims = 0;
                    // Missing has TypeCode.Object but is marked here, so the switch below
                    // allocates no handle for it and Value returns Missing.Value.
                    IsSystemReflectionMissing = obj is System.Reflection.Missing;
                }

                IsComObject = false;
                DoNotReleaseComObjectOnDestruction = false;
                IsExactlySystem__ComObject = false;

                // Null is recorded as TypeCode.Empty with nothing allocated, so Free does nothing
                // and Value returns null.
                if (obj == null)
                {
                    ObjectType = default;
                    ObjTypeCode = TypeCode.Empty;
                    AllocatedFromUnloadingAssembly = false;
                    IsEnum = false;
                    return;
                }

                var type = obj.GetType();
                IsEnum = type.IsEnum;
                // Only enums keep a handle to their type. Type.GetTypeCode reports an enum by its
                // underlying type, so the value itself is stored as that primitive below.
                ObjectType = IsEnum ? GCHandle.Alloc(type) : default;
                IsComObject = type.IsCOMObject;
                IsExactlySystem__ComObject = type.FullName == "System.__ComObject";
                AllocatedFromUnloadingAssembly = BlocksUnloadingAssembly(obj);

                // Free and Value switch on this same code, so the type each case writes into Bytes
                // must match the type they read back.
                ObjTypeCode = Type.GetTypeCode(type);
                switch (ObjTypeCode)
                {
                    // Nothing is stored for DBNull, because Value returns DBNull.Value from the
                    // code alone.
                    case TypeCode.DBNull:
                        break;

                    default:
                        throw new NotSupportedException(string.Format(InvalidTypeCodeMessage, ObjTypeCode));

                    // Objects, arrays, decimals and DateTimes are kept alive by a handle stored in
                    // Bytes rather than copied; a decimal, at 16 bytes, would not fit in Bytes.
                    case TypeCode.Object:
                    case TypeCode.Decimal:
                    case TypeCode.DateTime:
                        if (IsSystemReflectionMissing)
                        {
                            break;
                        }

                        SetUnmanagedValue(GCHandle.Alloc(obj));
                        break;

                    case TypeCode.Boolean:
                        // The bool is stored as an UnmanagedBool, and Value converts it back to
                        // bool.
                        SetUnmanagedValue<UnmanagedBool>((bool)obj);
                        break;

                    case TypeCode.Char:
                        SetUnmanagedValue<char>((char)obj);
                        break;

                    case TypeCode.SByte:
                        SetUnmanagedValue<sbyte>((sbyte)obj);
                        break;

                    case TypeCode.Byte:
                        SetUnmanagedValue<byte>((byte)obj);
                        break;

                    case TypeCode.Int16:
                        SetUnmanagedValue<short>((short)obj);
                        break;

                    case TypeCode.UInt16:
                        SetUnmanagedValue<ushort>((ushort)obj);
                        break;

                    // Enums with an int base arrive here: DayOfWeek.Monday has TypeCode.Int32,
                    // unboxes as int and is stored as 1.
                    case TypeCode.Int32:
                        SetUnmanagedValue<int>((int)obj);
                        break;

                    case TypeCode.UInt32:
                        SetUnmanagedValue<uint>((uint)obj);
                        break;

                    case TypeCode.Int64:
                        SetUnmanagedValue<long>((long)obj);
                        break;

                    case TypeCode.UInt64:
                        SetUnmanagedValue<ulong>((ulong)obj);
                        break;

                    case TypeCode.Single:
                        SetUnmanagedValue<float>((float)obj);
                        break;

                    case TypeCode.Double:
                        SetUnmanagedValue<double>((double)obj);
                        break;

                    case TypeCode.String:
                        {
                            var s = (string)obj;
                            // The length is kept so that Value can read back embedded nulls:
                            // "a\0b" stores 3 and comes back with all three chars.
                            NumelIfArrayOrString = (ulong)s.Length;
                            SetUnmanagedValue(CharPtr.Alloc(s));
                            break;
                        }
                }
            }

            /// <summary>
            /// A Type is checked as itself and a member by its declaring type, which can be null
            /// and then yields false. Anything else is checked by its runtime type.
            /// </summary>
            static bool BlocksUnloadingAssembly(object obj) => obj switch
            {
                Type type => TypeBlocksUnloadingAssembly(type),
                MemberInfo member => TypeBlocksUnloadingAssembly(member.DeclaringType),
                _ => TypeBlocksUnloadingAssembly(obj.GetType())
            };

            /// <summary>
            /// Reinterprets the start of Bytes as T and writes the value there. Only the first
            /// sizeof(T) bytes change; the rest keep the zero set at the start of the constructor.
            /// </summary>
            void SetUnmanagedValue<T>(T value) where T : unmanaged
            {
                fixed (void* p = &Bytes)
                {
                    T* ptr = (T*)p;
                    *ptr = value;
                }
            }

            /// <summary>
            /// Reads Bytes back as T. The caller must ask for the same T that was written for the
            /// current ObjTypeCode, as Free and Value do.
            /// </summary>
            T GetUnmanagedValue<T>() where T : unmanaged
            {
                fixed (void* p = &Bytes)
                {
                    T* ptr = (T*)p;
                    return *ptr;
                }
            }

            public void Free()
            {
                // The enum type handle is released independently of whatever Bytes holds.
                if (ObjectType != default)
                {
                    ObjectType.Free();
                }

                switch (ObjTypeCode)
                {
                    default:
                        return;

                    case TypeCode.Object:
                        {
                            // Missing leaves Bytes zero, so this yields a default handle and the
                            // check below skips it.
                            GCHandle handle = GetUnmanagedValue<GCHandle>();
                            if (handle != default && handle.IsAllocated)
                            {
                                var obj = handle.Target;
                                // A COM object has its reference released before its handle is
                                // freed, unless DoNotReleaseComObjectOnDestruction is set. The
                                // constructor sets that flag to false.
                                if (IsComObject && !DoNotReleaseComObjectOnDestruction)
                                {
                                    try
                                    {
                                        Marshal.ReleaseComObject(obj);
                                    }
                                    catch
                                    {
                                        // Object has already been released
                                    }
                                }

                                handle.Free();
                            }
                            // Dimensions are freed only here because DimsPtr is allocated only for
                            // arrays, whose code is TypeCode.Object.
                            if ((IntPtr)DimsPtr != default)
                            {
                                Marshal.FreeHGlobal((IntPtr)DimsPtr);
                            }
                            break;
                        }

                    case TypeCode.Decimal:
                    case TypeCode.DateTime:
                        {
                            // Decimal and DateTime values always carry a handle, since Missing
                            // never has these codes, so no check is done first.
                            GCHandle handle = GetUnmanagedValue<GCHandle>();
                            handle.Free();
                            break;
                        }

                    case TypeCode.String:
                        {
                            // Frees the UTF-16 copy. An empty string still owns a one-char buffer,
                            // and a null string never reaches this case because null took the
                            // Empty path.
                            CharPtr ptr = GetUnmanagedValue<CharPtr>();
                            ptr.Free();
                            break;
                        }
                }
            }

            public object Value
            {
                get
                {
                    // Each case reads Bytes as the type the constructor stored for that code.
                    // Decimal, DateTime and Object return the handle's target, which is the
                    // original object rather than a copy.
                    object value = ObjTypeCode switch
                    {
                        TypeCode.Empty => null,

                        TypeCode.Boolean => (bool)GetUnmanagedValue<UnmanagedBool>(),
                        TypeCode.Byte => GetUnmanagedValue<byte>(),
                        TypeCode.Int16 => GetUnmanagedValue<short>(),
                        TypeCode.Int32 => GetUnmanagedValue<int>(),
                        TypeCode.Int64 => GetUnmanagedValue<long>(),
                        TypeCode.SByte => GetUnmanagedValue<sbyte>(),
                        TypeCode.UInt16 => GetUnmanagedValue<ushort>(),
                        TypeCode.UInt32 => GetUnmanagedValue<uint>(),
                        TypeCode.UInt64 => GetUnmanagedValue<ulong>(),
                        TypeCode.Single => GetUnmanagedValue<float>(),
                        TypeCode.Double => GetUnmanagedValue<double>(),
                        TypeCode.Char => GetUnmanagedValue<char>(),
                        TypeCode.String => GetUnmanagedValue<CharPtr>().GetValue((int)NumelIfArrayOrString),

                        TypeCode.DBNull => System.DBNull.Value,
                        TypeCode.Decimal => GetUnmanagedValue<GCHandle>().Target,
                        TypeCode.DateTime => GetUnmanagedValue<GCHandle>().Target,

                        TypeCode.Object => IsSystemReflectionMissing
                            ? System.Reflection.Missing.Value
                            : GetUnmanagedValue<GCHandle>().Target,

                        _ => throw new NotSupportedException(string.Format(InvalidTypeCodeMessage, ObjTypeCode))
                    };

                    // Enums were stored as their underlying number, so the kept type handle turns
                    // it back into the enum: Int32 1 with type DayOfWeek becomes DayOfWeek.Monday.
                    if (IsEnum && ObjectType.Target is Type enumType && enumType.IsEnum)
                    {
                        value = Enum.ToObject(enumType, value);
                    }
                    return value;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedObjectInfo Alloc(object obj)
            {
                return new ManagedObjectInfo(obj);
            }

            /// <summary>
            /// Strips array, pointer and by-ref layers to reach the innermost element type, then
            /// checks that type's assembly. For a generic type it also checks the assemblies of its
            /// direct type arguments. For Foo[] only Foo's assembly is checked; for List&lt;Foo&gt;
            /// it is List's assembly and then Foo's.
            /// </summary>
            internal static bool TypeBlocksUnloadingAssembly(Type type)
            {
                if (type == null)
                {
                    return false;
                }

                for (; type != null; type = type.GetElementType())
                {
                    if (!type.HasElementType)
                        break;
                }

                if (type.Assembly.IsUnloading())
                {
                    return true;
                }

                return type.IsGenericType && type.GetGenericArguments().Any(arg => arg.Assembly.IsUnloading());
            }
        }

        /// <summary>
        /// Carries a handle to a parameter, its name, and flags for optional, out, params, by-ref
        /// and default-value status. Free releases the handle and the name.
        /// </summary>
        public readonly struct ManagedParameterInfo
        {
            public readonly GCHandle Handle;
            public readonly CharPtr Name;
            public readonly UnmanagedBool IsOptional;
            public readonly UnmanagedBool IsOut;
            public readonly UnmanagedBool IsParams;
            public readonly UnmanagedBool ParameterTypeIsByRef;
            public readonly UnmanagedBool HasDefaultValue;

            ManagedParameterInfo(ParameterInfo param)
            {
                Handle = GCHandle.Alloc(param);
                Name = CharPtr.Alloc(param.Name);
                IsOptional = param.IsOptional;
                // Out is reported only for by-ref parameters, so an Out attribute on a by-value
                // parameter does not count.
                IsOut = param.IsOut && param.ParameterType.IsByRef;
                // A params array parameter is recognized by its ParamArrayAttribute.
                IsParams = param.GetCustomAttribute<ParamArrayAttribute>() != null;
                ParameterTypeIsByRef = param.ParameterType.IsByRef;
                HasDefaultValue = param.HasDefaultValue;
            }

            public void Free()
            {
                if (Handle == default)
                {
                    return;
                }
                Handle.Free();
                Name.Free();
            }

            public ParameterInfo Value => (Handle != default) ? (ParameterInfo)Handle.Target : null;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ManagedParameterInfo Alloc(ParameterInfo param)
            {
                // The default record has a zero handle and no name buffer, so Value returns null
                // and Free does nothing.
                if (param.ParameterType == typeof(void))
                {
                    // A return type of void is blittable
                    return new ManagedParameterInfo();
                }
                return new ManagedParameterInfo(param);
            }
        }
    }
}
