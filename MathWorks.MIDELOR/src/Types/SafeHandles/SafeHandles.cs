/*
 * Wraps native data-array library calls in SafeHandle subclasses, so native arrays, iterators,
 * name lists, field IDs and objects are released when their handles are disposed or finalized.
 * ArrayFactoryHandle is where creation starts. It builds ArrayImplHandle instances from
 * dimensions, raw data, strings, native buffers, field-name lists or objects, and pins managed
 * dimension storage only for the length of each native call. ArrayImplHandle answers type, layout
 * and shape queries, hands out element references and opens iterators. Struct arrays yield a
 * ForwardIteratorImplHandle, which produces FieldIDHandle names. Calls that return a
 * DataArrayExceptionType pass it to ThrowOnException before any result goes back, while
 * ArrayImplPtr and the Unsafe methods return raw status and raw pointers with no SafeHandle
 * ownership.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security;

namespace MathWorks.MIDELOR.Types.SafeHandles
{
    /// <summary>
    /// Owns one native array factory, and every Create method passes this handle as the first
    /// native argument. SafeHandle marshaling keeps the factory from being released while a call is
    /// running.
    /// </summary>
    sealed class ArrayFactoryHandle : SafeDataArrayHandle
    {
        /// <summary>
        /// Built once, on first use of the type, through ArrayFactoryCreate. Every caller that
        /// reads Shared uses that single native factory.
        /// </summary>
        public static ArrayFactoryHandle Shared { get; } = ArrayFactoryCreate();

        /// <summary>
        /// The out SafeHandle parameter lets the marshaler construct the ArrayFactoryHandle and
        /// store the native pointer in it, so the factory is owned as soon as the call returns.
        /// </summary>
        [DllImport("libMidelorDataArray", EntryPoint = "array_factory_create_v2")]
        private static extern DataArrayExceptionType array_factory_create_v2(out ArrayFactoryHandle factory);

        /// <summary>
        /// Takes a raw IntPtr instead of the handle type because ReleaseHandle calls it while the
        /// SafeHandle itself is being released.
        /// </summary>
        [DllImport("libMidelorDataArray", EntryPoint = "array_factory_destroy_impl")]
        private static extern void array_factory_destroy_impl(IntPtr factory);

        [DllImport("libMidelorDataArray", EntryPoint = "create_array_with_dims")]
        private static extern unsafe DataArrayExceptionType create_array_with_dims(ArrayFactoryHandle factory, ArrayType arrayType, ulong* dims, ulong numDims, out ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "create_array_with_dims_and_data")]
        private static extern unsafe DataArrayExceptionType create_array_with_dims_and_data(ArrayFactoryHandle factory, ArrayType arrayType, ulong* dims, ulong numDims, IntPtr data, ulong numEl, out ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "create_scalar_array")]
        private static extern DataArrayExceptionType create_scalar_array(ArrayFactoryHandle factory, ArrayType arrayType, IntPtr data, out ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "create_scalar_string")]
        private static extern DataArrayExceptionType create_scalar_string(ArrayFactoryHandle factory, IntPtr data, ulong strlen, out ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "create_scalar_missing_string")]
        private static extern DataArrayExceptionType create_scalar_missing_string(ArrayFactoryHandle factory, out ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "create_char_array_from_char16_string", CharSet = CharSet.Unicode)]
        private static extern unsafe DataArrayExceptionType create_char_array_from_char16_string(ArrayFactoryHandle factory, char* data, ulong strlen, out ArrayImplHandle array);

        /// <summary>
        /// Both the buffer and its deleter come back as raw IntPtr values with no SafeHandle around
        /// them.
        /// </summary>
        [DllImport("libMidelorDataArray", EntryPoint = "create_buffer")]
        private static extern DataArrayExceptionType create_buffer(ArrayFactoryHandle factory, out IntPtr arrayBuffer, out IntPtr deleter, ArrayType dataType, ulong numElements);

        [DllImport("libMidelorDataArray", EntryPoint = "create_array_from_buffer_v2")]
        private static extern unsafe DataArrayExceptionType create_array_from_buffer_v2(ArrayFactoryHandle factory, ArrayType arrayType, ulong* dims, ulong numDims, IntPtr buffer, IntPtr deleter, out ArrayImplHandle arrayHandle, MemoryLayout memoryLayout);

        [DllImport("libMidelorDataArray", EntryPoint = "create_scalar_object")]
        private static extern DataArrayExceptionType create_scalar_object(ArrayFactoryHandle factory, ObjectImplHandle obj, out ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "create_struct_array")]
        private static extern unsafe DataArrayExceptionType create_struct_array(ArrayFactoryHandle factory, ulong* dims, ulong numDims, NameListImplHandle names, out ArrayImplHandle array);

        /// <summary>
        /// Returns the name-list handle directly instead of a status code, so no ThrowOnException
        /// step applies to it.
        /// </summary>
        [DllImport("libMidelorDataArray", EntryPoint = "create_names")]
        private static extern NameListImplHandle create_names(ulong num);

        /// <summary>
        /// Class names are marshaled as ANSI null-terminated strings. The separate clsSize argument
        /// is filled from the managed string's char count.
        /// </summary>
        [DllImport("libMidelorDataArray", EntryPoint = "create_enum_array")]
        private static extern unsafe DataArrayExceptionType create_enum_array(ArrayFactoryHandle factory, ulong* dims, ulong numDims, [MarshalAs(UnmanagedType.LPStr)] string cls, ulong clsSize, out ArrayImplHandle retVal);

        [DllImport("libMidelorDataArray", EntryPoint = "create_enum_array_with_enums")]
        private static extern unsafe DataArrayExceptionType create_enum_array_with_enums(ArrayFactoryHandle factory, ulong* dims, ulong numDims, [MarshalAs(UnmanagedType.LPStr)] string cls, ulong clsSize, NameListImplHandle names, out ArrayImplHandle retVal);

        [DllImport("libMidelorDataArray", EntryPoint = "create_object_array_with_obj")]
        private static extern unsafe DataArrayExceptionType create_object_array_with_obj(ArrayFactoryHandle factory, ulong* dims, ulong numDims, ObjectImplHandle obj, out ArrayImplHandle retVal);

        [DllImport("libMidelorDataArray", EntryPoint = "create_object_array_with_class_name")]
        private static extern unsafe DataArrayExceptionType create_object_array_with_class_name(ArrayFactoryHandle factory, ulong* dims, ulong numDims, [MarshalAs(UnmanagedType.LPStr)] string midelorClassName, out ArrayImplHandle retVal);


        /// <summary>
        /// Called by SafeHandle after Dispose or finalization once no call is using the handle. The
        /// handle field holds the native pointer that the creating call stored.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            array_factory_destroy_impl(handle);
            return true; // assumes success
        }

        public static ArrayFactoryHandle ArrayFactoryCreate()
        {
            // The status is checked by ThrowOnException before the new handle is returned. Every
            // Create method that receives a status code uses the same check-then-return pattern.
            ThrowOnException(array_factory_create_v2(out ArrayFactoryHandle arrayFactory));
            return arrayFactory;
        }

        public unsafe ArrayImplHandle CreateArrayWithDims(ReadOnlySpan<ulong> dims, ArrayType arrayType)
        {
            // Pins the span only for the native call and passes dims.Length as the rank, so {3, 4}
            // asks for a 3x4 array with numDims 2. For an empty span GetPinnableReference yields a
            // null reference, so native code receives a null pointer with a count of 0.
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                ThrowOnException(create_array_with_dims(this, arrayType, pDims, (ulong)dims.Length, out ArrayImplHandle arrayImplHandle));
                return arrayImplHandle;
            }
        }

        public unsafe ArrayImplHandle CreateArrayWithDims(ulong[] dims, ulong numDims, ArrayType arrayType)
        {
            // Pins the managed array through ManagedArrayHandle. numDims is passed as given, not
            // taken from dims.Length, so it may describe fewer entries than the array holds. The
            // pin is released when the using block ends, after the native call has returned.
            using (var arrayHandle = new ManagedArrayHandle(dims))
            {
                ThrowOnException(create_array_with_dims(this, arrayType, (ulong*)arrayHandle.PointerToFirstElement, numDims, out ArrayImplHandle arrayImplHandle));
                return arrayImplHandle;
            }
        }

        /// <summary>
        /// data is passed through untouched as a raw pointer to numel elements, so the caller must
        /// keep that memory valid at least until the call returns.
        /// </summary>
        public unsafe ArrayImplHandle CreateArrayWithDimsAndData(ReadOnlySpan<ulong> dims, ArrayType type, IntPtr data, ulong numel)
        {
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                ThrowOnException(create_array_with_dims_and_data(this, type, pDims, (ulong)dims.Length, data, numel, out ArrayImplHandle arrayImplHandle));
                return arrayImplHandle;
            }
        }

        /// <summary>
        /// Pointer overload for callers that already hold pinned or native dimension storage.
        /// Nothing is pinned here.
        /// </summary>
        public unsafe ArrayImplHandle CreateArrayWithDimsAndData(ulong* dims, ulong numDims, ArrayType type, IntPtr data, ulong numel)
        {
            ThrowOnException(create_array_with_dims_and_data(this, type, dims, numDims, data, numel, out ArrayImplHandle arrayImplHandle));
            return arrayImplHandle;
        }

        /// <summary>
        /// An empty 0x0 array of the given type.
        /// </summary>
        public ArrayImplHandle CreateEmptyArray(ArrayType arrayType) => CreateArrayWithDims(stackalloc ulong[2], arrayType);

        public ArrayImplHandle CreateScalarArray(ArrayType arrayType, IntPtr data)
        {
            // data is handed over as a raw pointer to the storage of one element of arrayType.
            ThrowOnException(create_scalar_array(this, arrayType, data, out ArrayImplHandle arrayImplHandle));
            return arrayImplHandle;
        }

        public ArrayImplHandle CreateScalarString(string data)
        {
            DataArrayExceptionType exceptionType;
            ArrayImplHandle arrayImplHandle;

            // A null string selects the native missing-string creator. Any non-null string is
            // copied to unmanaged memory and passed with its length.
            if (data is null)
            {
                exceptionType = create_scalar_missing_string(this, out arrayImplHandle);
            }
            else
            {
                // StringToHGlobalUni allocates a null-terminated UTF-16 copy. The length passed is
                // data.Length, so the terminator is not counted: "abc" passes 3.
                IntPtr ptr = Marshal.StringToHGlobalUni(data);
                exceptionType = create_scalar_string(this, ptr, (ulong)data.Length, out arrayImplHandle);
                // Freed right after the call returns and before the status is checked, so the
                // unmanaged copy is released even when the native call reports a failure.
                Marshal.FreeHGlobal(ptr);
            }

            ThrowOnException(exceptionType);
            return arrayImplHandle;
        }

        public ArrayImplHandle CreateScalarObject(ObjectImplHandle obj)
        {
            ThrowOnException(create_scalar_object(this, obj, out ArrayImplHandle newArrayImpl));
            return newArrayImpl;
        }

        public ArrayImplHandle CreateScalarMissingString()
        {
            // Routes through CreateScalarString with null, so both string paths share one status
            // check.
            return CreateScalarString(null);
        }

        public unsafe ArrayImplHandle CreateCharArray(ReadOnlySpan<char> data)
        {
            // Pins the chars in place instead of copying them, so native code receives UTF-16 code
            // units. strlen counts code units, so a surrogate pair counts as 2.
            fixed (char* pData = &data.GetPinnableReference())
            {
                ThrowOnException(create_char_array_from_char16_string(this, pData, (ulong)data.Length, out ArrayImplHandle arrayImplHandle));
                return arrayImplHandle;
            }
        }

        public (IntPtr arrayBuffer, IntPtr bufferDeleter) CreateBuffer(ArrayType type, ulong numel)
        {
            // Returns the raw buffer and deleter as a tuple, and CreateArrayFromBuffer takes that
            // same tuple shape, so the result can be passed straight to it.
            ThrowOnException(create_buffer(this, out IntPtr arrayBuffer, out IntPtr bufferDeleter, type, numel));
            return (arrayBuffer, bufferDeleter);
        }

        public unsafe ArrayImplHandle CreateArrayFromBuffer((IntPtr arrayBuffer, IntPtr bufferDeleter) buffer, ulong[] dims,
            ulong numDims, ArrayType type, MemoryLayout memoryLayout)
        {
            // As in the other array-based overload, numDims is passed as given and the dimensions
            // are pinned only for the call. The buffer pointer, deleter pointer and memory layout
            // are forwarded unchanged.
            using (ManagedArrayHandle arrayHandle = new ManagedArrayHandle(dims))
            {
                ThrowOnException(create_array_from_buffer_v2(this, type, (ulong*)arrayHandle.PointerToFirstElement, numDims, buffer.arrayBuffer, buffer.bufferDeleter, out ArrayImplHandle arrayImplHandle, memoryLayout));
                return arrayImplHandle;
            }
        }

        public unsafe ArrayImplHandle CreateArrayFromBuffer((IntPtr arrayBuffer, IntPtr bufferDeleter) buffer, ReadOnlySpan<ulong> dims, ArrayType type, MemoryLayout memoryLayout)
        {
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                // The rank here comes from dims.Length, unlike the array overload, where the
                // caller supplies it.
                ThrowOnException(create_array_from_buffer_v2(this, type, pDims, (ulong)dims.Length, buffer.arrayBuffer, buffer.bufferDeleter, out ArrayImplHandle arrayImplHandle, memoryLayout));
                return arrayImplHandle;
            }
        }

        public unsafe ArrayImplHandle CreateStructArray(ReadOnlySpan<ulong> dims, NameListImplHandle names)
        {
            // names supplies the field-name list. Only the dimensions are pinned, and only for the
            // call.
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                ThrowOnException(create_struct_array(this, pDims, (ulong)dims.Length, names, out ArrayImplHandle array));
                return array;
            }
        }

        public unsafe ArrayImplHandle CreateStructArray(ulong* dims, ulong numDims, NameListImplHandle names)
        {
            ThrowOnException(create_struct_array(this, dims, numDims, names, out ArrayImplHandle array));
            return array;
        }

        /// <summary>
        /// Passes numberOfNames to the native creator with no status check. Names are added
        /// afterwards through AddName.
        /// </summary>
        public NameListImplHandle CreateFieldNames(ulong numberOfNames) => create_names(numberOfNames);

        public NameListImplHandle CreateFieldNames(string[] names)
        {
            // Creates the native list with names.Length and then adds each name in array order. A
            // null array throws NullReferenceException at names.Length before any native call.
            var nameList = create_names((ulong)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                nameList.AddName(names[i]);
            }

            return nameList;
        }

        public unsafe ArrayImplHandle CreateEnumArray(ReadOnlySpan<ulong> dims, string className)
        {
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                // className is sent both as an ANSI string and with its managed length. A null
                // className throws NullReferenceException at className.Length before native code
                // is reached.
                ThrowOnException(create_enum_array(this, pDims, (ulong)dims.Length, className, (ulong)className.Length, out ArrayImplHandle ret));
                return ret;
            }
        }

        public unsafe ArrayImplHandle CreateEnumArrayWithEnums(ReadOnlySpan<ulong> dims, string className, NameListImplHandle names)
        {
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                // Same as CreateEnumArray, but a name list is also passed to the native call.
                ThrowOnException(create_enum_array_with_enums(this, pDims, (ulong)dims.Length, className, (ulong)className.Length, names, out ArrayImplHandle ret));
                return ret;
            }
        }

        public unsafe ArrayImplHandle CreateObjectArrayWithObj(ReadOnlySpan<ulong> dims, ObjectImplHandle obj)
        {
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                // obj is passed as a SafeHandle, so it stays alive for the call. The dims span is
                // pinned only for the call.
                ThrowOnException(create_object_array_with_obj(this, pDims, (ulong)dims.Length, obj, out ArrayImplHandle returnValue));
                return returnValue;
            }
        }

        public unsafe ArrayImplHandle CreateObjectArrayWithClassName(ReadOnlySpan<ulong> dims, string className)
        {
            fixed (ulong* pDims = &dims.GetPinnableReference())
            {
                // The class name is marshaled as an ANSI string. No length is passed here, unlike
                // the enum creators.
                ThrowOnException(create_object_array_with_class_name(this, pDims, (ulong)dims.Length, className, out ArrayImplHandle returnValue));
                return returnValue;
            }
        }
    }

    /// <summary>
    /// Non-owning view of a native array pointer. Copying the struct copies only the pointer, and
    /// nothing frees it unless Destroy is called explicitly.
    /// </summary>
    internal readonly struct ArrayImplPtr
    {
        public readonly IntPtr Value;

        [DllImport("libMidelorDataArray", EntryPoint = "array_destroy_impl")]
        private static extern void array_destroy_impl(ArrayImplPtr array);

        [DllImport("libMidelorDataArray", EntryPoint = "array_create_reference")]
        private static extern DataArrayExceptionType array_create_reference(ArrayImplPtr array, ulong idx, out ReferenceImplPtr unsafeArrayRef);

        public ArrayImplPtr(IntPtr arrayImplPtr) => Value = arrayImplPtr;

        public void Destroy()
        {
            // Frees the native array directly. Every copy of the struct still holds the same
            // pointer value afterwards, so none of them may be used again.
            array_destroy_impl(this);
        }

        /// <summary>
        /// Returns the raw status instead of throwing. The reference comes back as a
        /// ReferenceImplPtr, which no SafeHandle owns.
        /// </summary>
        public DataArrayExceptionType UnsafeCreateReference(ulong index, out ReferenceImplPtr reference) =>
            array_create_reference(this, index, out reference);
    }

    /// <summary>
    /// Owns one native array. dimensionsPtr and numDims hold the result of the first DimensionsSpan
    /// read.
    /// </summary>
    sealed class ArrayImplHandle : SafeDataArrayHandle
    {
        private IntPtr dimensionsPtr = IntPtr.Zero;
        private int numDims = 0;

        [DllImport("libMidelorDataArray", EntryPoint = "array_destroy_impl")]
        private static extern void array_destroy_impl(IntPtr array);

        [DllImport("libMidelorDataArray", EntryPoint = "array_get_type")]
        private static extern DataArrayExceptionType array_get_type(ArrayImplHandle array, out ArrayType type);

        [DllImport("libMidelorDataArray", EntryPoint = "array_get_memory_layout")]
        private static extern DataArrayExceptionType array_get_memory_layout(ArrayImplHandle array, out MemoryLayout layout);

        [DllImport("libMidelorDataArray", EntryPoint = "array_is_empty")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool array_is_empty(ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "array_get_number_of_elements")]
        private static extern ulong array_get_number_of_elements(ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "array_get_dimensions")]
        private static extern void array_get_dimensions(ArrayImplHandle array, out ulong numDims, out IntPtr dims);

        [DllImport("libMidelorDataArray", EntryPoint = "array_create_reference")]
        private static extern DataArrayExceptionType array_create_reference(ArrayImplHandle array, ulong idx, out ReferenceImplHandle arrayRef);

        /// <summary>
        /// Same native entry point as array_create_reference above, declared a second time so the
        /// reference comes back as a raw ReferenceImplPtr instead of a SafeHandle.
        /// </summary>
        [DllImport("libMidelorDataArray", EntryPoint = "array_create_reference")]
        private static extern DataArrayExceptionType unsafe_array_create_reference(ArrayImplHandle array, ulong idx, out ReferenceImplPtr unsafeArrayRef);

        /// <summary>
        /// unshare is forwarded to the native begin and end calls unchanged.
        /// </summary>
        [DllImport("libMidelorDataArray", EntryPoint = "typed_array_begin_v2")]
        private static extern IteratorImplHandle typed_array_begin_v2(ArrayImplHandle array, bool unshare);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_array_end_v2")]
        private static extern IteratorImplHandle typed_array_end_v2(ArrayImplHandle array, bool unshare);

        [DllImport("libMidelorDataArray", EntryPoint = "struct_array_get_num_fields")]
        private static extern int struct_array_get_num_fields(ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "struct_array_begin_id")]
        private static extern ForwardIteratorImplHandle struct_array_begin_id(ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "struct_array_end_id")]
        private static extern IteratorImplHandle struct_array_end_id(ArrayImplHandle array);

        [DllImport("libMidelorDataArray", EntryPoint = "field_id_get_string")]
        private static extern void field_id_get_string(ArrayImplHandle array, out IntPtr str, out ulong len);

        [DllImport("libMidelorDataArray", EntryPoint = "enum_get_class")]
        private static extern void enum_get_class(ArrayImplHandle impl, out IntPtr str, out ulong strlen);

        [DllImport("libMidelorDataArray", EntryPoint = "enum_array_get_class")]
        private static extern void enum_array_get_class(ArrayImplHandle impl, out IntPtr str, out ulong strlen);

        /// <summary>
        /// Wraps an existing native pointer by setting the protected handle field directly. The
        /// returned handle then takes over releasing it, so disposing or finalizing it calls
        /// array_destroy_impl on that pointer.
        /// </summary>
        public static ArrayImplHandle FromPtr(IntPtr arrayImplPtr)
        {
            var impl = new ArrayImplHandle();
            impl.handle = arrayImplPtr;
            return impl;
        }

        protected override bool ReleaseHandle()
        {
            array_destroy_impl(handle);
            return true; // assumes success
        }

        public ArrayType ArrayType
        {
            get
            {
                // Each read makes a native call, and the value is not cached.
                ThrowOnException(array_get_type(this, out ArrayType type));
                return type;
            }
        }

        public MemoryLayout MemoryLayout
        {
            get
            {
                ThrowOnException(array_get_memory_layout(this, out MemoryLayout layout));
                return layout;
            }
        }

        public bool IsEmpty => array_is_empty(this);

        public ulong NumberOfElements => array_get_number_of_elements(this);

        /// <summary>
        /// Derived from the element count, so any one-element shape counts, for example 1x1 or
        /// 1x1x1, while a 0x0 array does not.
        /// </summary>
        public bool IsScalar => NumberOfElements == 1;

        public ulong Rank
        {
            get
            {
                // Keeps only the dimension count and discards the pointer. It asks native code on
                // each read instead of using the cached fields.
                array_get_dimensions(this, out ulong rank, out IntPtr _);
                return rank;
            }
        }

        public unsafe ReadOnlySpan<ulong> DimensionsSpan
        {
            get
            {
                // On the first read the native dimension pointer and count are stored in the
                // fields and reused on every later read without another native call. The span
                // wraps that native memory directly; it is not a managed copy.
                if (dimensionsPtr == IntPtr.Zero)
                {
                    array_get_dimensions(this, out ulong rank, out dimensionsPtr);
                    this.numDims = (int)rank;
                }
                return new ReadOnlySpan<ulong>(dimensionsPtr.ToPointer(), this.numDims);
            }
        }

        public int[] Dimensions
        {
            get
            {
                // Builds a new int array on each read, casting each ulong dimension to int, so
                // callers get a managed copy they may keep.
                var dims = DimensionsSpan;
                var ret = new int[dims.Length];
                for (var i = 0; i < dims.Length; ++i)
                {
                    ret[i] = (int)dims[i];
                }

                return ret;
            }
        }

        public bool IsVector
        {
            get
            {
                // Only rank-2 shapes qualify. 1x5, 5x1 and 1x1 return true, while 5x4 or any
                // rank-3 shape such as 1x1x5 returns false.
                if(DimensionsSpan.Length == 2)
                {
                    return DimensionsSpan[0] == 1 || DimensionsSpan[1] == 1;
                }

                return false;
            }
        }

        public ReferenceImplHandle CreateReference(ulong index)
        {
            // Single-index reference, checked by ThrowOnException before it is returned.
            ThrowOnException(array_create_reference(this, index, out ReferenceImplHandle arrayRef));
            return arrayRef;
        }

        public DataArrayExceptionType UnsafeCreateReference(ulong index, out ReferenceImplPtr reference) =>
            unsafe_array_create_reference(this, index, out reference);

        public ReferenceImplHandle CreateReference(ReadOnlySpan<ulong> indices)
        {
            // The first index creates the reference and each later index is appended with AddIndex
            // in order: {2, 0, 1} creates at 2, then adds 0 and 1. An empty span throws
            // IndexOutOfRangeException at indices[0].
            var reference = CreateReference(indices[0]);
            for (int i = 1; i < indices.Length; ++i)
            {
                reference.AddIndex(indices[i]);
            }

            return reference;
        }

        public DataArrayExceptionType UnsafeCreateReference(ReadOnlySpan<int> indices, out ReferenceImplPtr reference)
        {
            // Initialize the ReferenceImplPtr, setting the initial index
            var exceptionType = UnsafeCreateReference((ulong)indices[0], out reference);
            // Returns the first failing status before any further index is added. The later
            // AddIndex calls report no status here.
            if (exceptionType != DataArrayExceptionType.NO_EXCEPTION)
            {
                return exceptionType;
            }

            // Add indices to the ReferenceImplPtr for each dimension after the first
            for (int i = 1; i < indices.Length; i++)
            {
                // Negative ints wrap when cast to ulong, so -1 becomes 18446744073709551615.
                reference.AddIndex((ulong)indices[i]);
            }
            return exceptionType;
        }

        public ReferenceImplHandle CreateReference(ReadOnlySpan<int> indices)
        {
            // int-index variant of the span overload above. Each index goes through the same cast
            // to ulong.
            var reference = CreateReference((ulong)indices[0]);
            for (int i = 1; i < indices.Length; ++i)
            {
                reference.AddIndex((ulong)indices[i]);
            }

            return reference;
        }

        public int GetStructNumFields() => struct_array_get_num_fields(this);

        /// <summary>
        /// Field-name iteration starts here. Names are read with GetFieldID and the iterator
        /// advances with ForwardIteratorPlusPlus. The end marker is an IteratorImplHandle, a
        /// different type from the begin iterator.
        /// </summary>
        public ForwardIteratorImplHandle StructArrayBeginId() => struct_array_begin_id(this);

        public IteratorImplHandle StructArrayEndId() => struct_array_end_id(this);

        /// <summary>
        /// unshare defaults to false for the begin iterator but must be given explicitly to
        /// ArrayEnd.
        /// </summary>
        public IteratorImplHandle ArrayBegin(bool unshare = false) => typed_array_begin_v2(this, unshare);

        public IteratorImplHandle ArrayEnd(bool unshare) => typed_array_end_v2(this, unshare);

        public string EnumGetClass()
        {
            // Native code returns a pointer and a length, and the string is built from exactly
            // that many ANSI bytes, so no null terminator is needed.
            enum_get_class(this, out IntPtr strptr, out ulong strlen);
            return Marshal.PtrToStringAnsi(strptr, (int)strlen);
        }

        public string EnumArrayGetClass()
        {
            // Same read as EnumGetClass, made through the array-level native entry point.
            enum_array_get_class(this, out IntPtr strptr, out ulong strlen);
            return Marshal.PtrToStringAnsi(strptr, (int)strlen);
        }
    }

    /// <summary>
    /// Owns one native field ID, such as those produced by ForwardIteratorImplHandle.GetFieldID.
    /// </summary>
    class FieldIDHandle : SafeDataArrayHandle
    {
        //Field ID Begin
        [DllImport("libMidelorDataArray", EntryPoint = "field_id_get_string")]
        private static extern void field_id_get_string(FieldIDHandle impl, out IntPtr str, out ulong len);

        [DllImport("libMidelorDataArray", EntryPoint = "field_id_destroy_impl")]
        private static extern void field_id_destroy_impl(IntPtr impl);

        protected override bool ReleaseHandle()
        {
            field_id_destroy_impl(handle);
            return true; // assumes success
        }

        internal string GetString()
        {
            // Builds the name from the native pointer and length, with the length cast to int.
            field_id_get_string(this, out IntPtr str, out ulong len);
            return Marshal.PtrToStringAnsi(str, (int)len);
        }
    }

    /// <summary>
    /// Walks the field IDs of a struct array. GetFieldID returns a FieldIDHandle for the current
    /// position, and ForwardIteratorPlusPlus moves this same iterator to the next one.
    /// </summary>
    sealed class ForwardIteratorImplHandle : SafeDataArrayHandle
    {
        //Forward Iterator Begin
        [DllImport("libMidelorDataArray", EntryPoint = "forward_iterator_destroy_impl")]
        private static extern void forward_iterator_destroy_impl(IntPtr intPtr);

        [DllImport("libMidelorDataArray", EntryPoint = "forward_iterator_get_ref")]
        private static extern void forward_iterator_get_ref(ForwardIteratorImplHandle forwardIteratorImplHandle, out FieldIDHandle refCountedImpl);

        [DllImport("libMidelorDataArray", EntryPoint = "forward_iterator_plus_plus")]
        private static extern void forward_iterator_plus_plus(ForwardIteratorImplHandle forwardIteratorImplHandle);

        protected override bool ReleaseHandle()
        {
            forward_iterator_destroy_impl(handle);
            return true; // assumes success
        }

        internal FieldIDHandle GetFieldID()
        {
            forward_iterator_get_ref(this, out FieldIDHandle fieldId);
            return fieldId;
        }

        internal void ForwardIteratorPlusPlus()
        {
            forward_iterator_plus_plus(this);
        }
    }

    /// <summary>
    /// Pins a managed array with a GCHandle so its address stays fixed during native calls. The
    /// array-based Create overloads use it inside using blocks, which release the pin after their
    /// native call.
    /// </summary>
    sealed class ManagedArrayHandle : IDisposable
    {
        public ManagedArrayHandle(Array array)
        {
            _array = array;
            // Pinned allocation throws ArgumentException for arrays whose element type is not
            // blittable. ulong arrays, as used above, can be pinned.
            _arrayHandle = GCHandle.Alloc(_array, GCHandleType.Pinned);
        }

        public void Dispose()
        {
            // Calls after the first return at once, so the GCHandle is freed only once. Clearing
            // _array drops the reference, so the array can be collected once it is unpinned.
            if (_disposed)
                return;

            _arrayHandle.Free();
            _array = null;
            _disposed = true;
        }

        public IntPtr PointerToFirstElement
        {
            get
            {
                // After Dispose the address of the unpinned array could move, so this throws
                // instead of returning it.
                if (_disposed)
                    throw new ObjectDisposedException(nameof(ManagedArrayHandle));
                return _arrayHandle.AddrOfPinnedObject();
            }
        }

        private bool _disposed;
        private GCHandle _arrayHandle;
        private Array _array;
    }

    /// <summary>
    /// Owns one native typed iterator. Increment, Decrement and the + and - operators move this
    /// instance in place, and Clone gives an independent position.
    /// </summary>
    sealed class IteratorImplHandle : SafeDataArrayHandle, IEquatable<IteratorImplHandle>
    {
        //Iterator Begin
        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_destroy_impl")]
        private static extern void typed_iterator_destroy_impl(IntPtr iterator);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_clone")]
        private static extern IteratorImplHandle typed_iterator_clone(IteratorImplHandle iterator);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_plus_plus")]
        private static extern void typed_iterator_plus_plus(IteratorImplHandle iterator);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_minus_minus")]
        private static extern void typed_iterator_minus_minus(IteratorImplHandle iterator);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_increment")]
        private static extern void typed_iterator_increment(IteratorImplHandle iterator, ulong count);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_decrement")]
        private static extern void typed_iterator_decrement(IteratorImplHandle iterator, ulong count);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_equal")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool typed_iterator_equal(IteratorImplHandle iterator, IteratorImplHandle rhs);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_distance_to")]
        private static extern ulong typed_iterator_distance_to(IteratorImplHandle iterator, IteratorImplHandle other);

        [DllImport("libMidelorDataArray", EntryPoint = "typed_iterator_get_pod_value")]
        private static extern void typed_iterator_get_pod_value(IteratorImplHandle iterator, out IntPtr value);

        protected override bool ReleaseHandle()
        {
            typed_iterator_destroy_impl(handle);
            return true; // assumes success
        }

        /// <summary>
        /// Returns a separate handle, so moving the clone leaves this iterator where it is.
        /// </summary>
        public IteratorImplHandle Clone() => typed_iterator_clone(this);

        /// <summary>
        /// Compares native positions, not references. Only this IEquatable method does so;
        /// object.Equals is not overridden here.
        /// </summary>
        public bool Equals(IteratorImplHandle other) => typed_iterator_equal(this, other);

        public ulong DistanceTo(IteratorImplHandle other) => typed_iterator_distance_to(this, other);

        public void Decrement(ulong count)
        {
            // A count of 1 takes the native single-step call. Any other count, including 0, goes
            // to the bulk decrement.
            if (count == 1)
            {
                typed_iterator_minus_minus(this);
                return;
            }

            typed_iterator_decrement(this, count);
        }

        public void Increment(ulong count)
        {
            // A count of 1 takes the native single-step call. Any other count, including 0, goes
            // to the bulk increment.
            if (count == 1)
            {
                typed_iterator_plus_plus(this);
                return;
            }

            typed_iterator_increment(this, count);
        }

        public IntPtr GetPodValue()
        {
            // Returns a native pointer to the current element's value, not a copy of the value.
            typed_iterator_get_pod_value(this, out var ptr);
            return ptr;
        }

        public static IteratorImplHandle operator +(IteratorImplHandle lhs, ulong rhs)
        {
            // Moves lhs itself and returns that same instance, so `it = begin + 3` also advances
            // begin.
            lhs.Increment(rhs);
            return lhs;
        }
        
        public static IteratorImplHandle operator -(IteratorImplHandle lhs, ulong rhs)
        {
            // Moves lhs backwards in place and returns the same instance, as the + operator does
            // forwards.
            lhs.Decrement(rhs);
            return lhs;
        }

        /// <summary>
        /// The result is the native distance from rhs to lhs, so "end - begin" counts the elements
        /// between them.
        /// </summary>
        public static ulong operator -(IteratorImplHandle lhs, IteratorImplHandle rhs)
        {
            // With begin at position 0 and end at position 5, end - begin evaluates
            // begin.DistanceTo(end) and yields 5.
            return rhs.DistanceTo(lhs);
        }
    }

    /// <summary>
    /// Owns one native list of names. AddName fills it, and struct and enum array creation take it
    /// as an argument.
    /// </summary>
    sealed class NameListImplHandle : SafeDataArrayHandle
    {
        //NameList Things Begin
        [DllImport("libMidelorDataArray", EntryPoint = "names_destroy_impl")]
        private static extern void names_destroy_impl(IntPtr nameListImplHandle);

        [DllImport("libMidelorDataArray", EntryPoint = "add_name")]
        private static extern void add_name(NameListImplHandle nameListImplHandle, [MarshalAs(UnmanagedType.LPStr)] string str, ulong len);

        protected override bool ReleaseHandle()
        {
            names_destroy_impl(handle);
            return true; // assumes success
        }

        internal void AddName(string name)
        {
            // The name is marshaled as an ANSI string, and the length passed is the managed char
            // count.
            add_name(this, name, (ulong)name.Length);
        }
    }

    /// <summary>
    /// Owns one native object, and property reads and writes go through it.
    /// </summary>
    class ObjectImplHandle : SafeDataArrayHandle
    {

        //Object Things Begin
        [DllImport("libMidelorDataArray", EntryPoint = "object_destroy_impl")]
        private static extern void object_destroy_impl(IntPtr impl);

        [DllImport("libMidelorDataArray", EntryPoint = "object_get_property_copy")]
        private static extern DataArrayExceptionType object_get_property_copy(ObjectImplHandle impl, [MarshalAs(UnmanagedType.LPStr)] string propertyName, out ArrayImplHandle retVal);
        
        [DllImport("libMidelorDataArray", EntryPoint = "object_get_writeable_property")]
        private static extern DataArrayExceptionType object_get_writeable_property(ObjectImplHandle impl, [MarshalAs(UnmanagedType.LPStr)] string propertyName, byte addPropertyIfNonexistent, out ReferenceImplHandle retVal);

        protected override bool ReleaseHandle()
        {
            object_destroy_impl(handle);
            return true; // assumes success
        }

        public ArrayImplHandle GetPropertyCopy(string propertyName)
        {
            // Returns an ArrayImplHandle for the named property once ThrowOnException has checked
            // the status.
            ThrowOnException(object_get_property_copy(this, propertyName, out ArrayImplHandle retVal));
            return retVal;
        }

        public ReferenceImplHandle GetPropertyReference(string propertyName, bool addPropertyIfNonexistent)
        {
            // The bool is sent as byte 1 or 0. With true, the native call is asked to add the
            // property when it does not exist, and the result is a reference for writing to it.
            ThrowOnException(object_get_writeable_property(this, propertyName, (byte)(addPropertyIfNonexistent ? 1 : 0), out ReferenceImplHandle retVal));
            return retVal;
        }
    }
}
