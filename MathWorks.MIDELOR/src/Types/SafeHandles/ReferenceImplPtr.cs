/*
 * A non-owning, pointer-sized view of a native data-array reference that calls the same native
 * functions as ReferenceImplHandle but returns each DataArrayExceptionType to the caller instead
 * of throwing. Because it is a struct holding a single IntPtr, it reaches native code by value as
 * the raw pointer, with no SafeHandle reference counting and no finalizer. A reference obtained
 * through UnsafeStructReferenceGetRef stays allocated until Destroy is called on it.
 */
using System;
using System.Runtime.InteropServices;
using MathWorks.MIDELOR.Types;

namespace MathWorks.MIDELOR.Types.SafeHandles
{
    /// <summary>
    /// Wrapper around a native heap allocated object. Does not have an isValid field - may not have been initialized.
    /// Does not provide a Dispose method - does NOT own the native heap allocated object.
    /// </summary>
    internal readonly struct ReferenceImplPtr
    {
        /// <summary>
        /// This is the only field, so when marshalled the struct has the same layout as a native
        /// pointer.
        /// </summary>
        public readonly IntPtr Value;

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern void reference_destroy_impl(ReferenceImplPtr reference);

        /// <summary>
        /// Releases the native reference through the same destroy function that
        /// ReferenceImplHandle.ReleaseHandle uses; copies of this struct hold the same Value, so
        /// destroying through one affects every copy.
        /// </summary>
        public void Destroy()
        {
            reference_destroy_impl(this);
        }

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern unsafe DataArrayExceptionType reference_set_char16_string(ReferenceImplPtr reference, char* value, ulong length);

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_set_missing_char16_string(ReferenceImplPtr reference);
   

        /// <summary>
        /// Mirrors ReferenceImplHandle.SetStringValue: null becomes a missing string, otherwise the
        /// pinned UTF-16 characters and value.Length are passed. The status is returned from inside
        /// the fixed block, so the pin lasts for the whole native call.
        /// </summary>
        public unsafe DataArrayExceptionType SetStringValue(string value)
        {
            if (value == null)
            {
                return reference_set_missing_char16_string(this);
            }

            fixed (char* str = value)
            {
                return reference_set_char16_string(this, str, (ulong)value.Length);
            }
        }

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern DataArrayExceptionType string_get_value_v2(ReferenceImplPtr reference, out IntPtr strPtr, out ulong strLen);

        /// <summary>
        /// On a failed status or a null pointer, value is set to null and the status is returned,
        /// so a caller can tell a missing string (NO_EXCEPTION with null) from a failure.
        /// </summary>
        public DataArrayExceptionType GetStringValue(out string value)
        {
            DataArrayExceptionType exceptionType = string_get_value_v2(this, out IntPtr ptr, out ulong length);

            if(exceptionType != DataArrayExceptionType.NO_EXCEPTION || ptr == IntPtr.Zero)
            {
                value = null;
                return exceptionType;
            }

            value = Marshal.PtrToStringUni(ptr, (int)length);
            return exceptionType;
        }

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern DataArrayExceptionType char_array_ref_get_string(ReferenceImplPtr reference, out IntPtr strPtr, out ulong strLen);

        /// <summary>
        /// Uses the same contract as GetStringValue, but reads through char_array_ref_get_string.
        /// </summary>
        public DataArrayExceptionType GetCharArrayValue(out string value)
        {
            DataArrayExceptionType exceptionType = char_array_ref_get_string(this, out IntPtr ptr, out ulong length);

            if (exceptionType != DataArrayExceptionType.NO_EXCEPTION || ptr == IntPtr.Zero)
            {
                value = null;
                return exceptionType;
            }

            value = Marshal.PtrToStringUni(ptr, (int)length);
            return exceptionType;
        }

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray, CharSet = CharSet.Ansi)]
        private static extern DataArrayExceptionType reference_add_index(ReferenceImplPtr reference, ulong index);

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern DataArrayExceptionType array_reference_get_type(ReferenceImplPtr reference, out ArrayType type);

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray, CharSet = CharSet.Ansi)]
        private static extern DataArrayExceptionType struct_reference_get_ref(ReferenceImplPtr reference, [MarshalAs(UnmanagedType.LPStr)] string str, ulong stringLength, [MarshalAs(UnmanagedType.I1)] bool unshareData, out ReferenceImplPtr retval);

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_set_reference_value(ReferenceImplPtr reference, ArrayImplHandle value);

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray, CharSet = CharSet.Ansi)]
        private static extern DataArrayExceptionType struct_get_field_copy(ReferenceImplPtr reference, [MarshalAs(UnmanagedType.LPStr)] string stringIndex, ulong stringIndexLen, out ArrayImplHandle retval);

        /// <summary>
        /// Lets one unowned reference lead to another by field name without allocating SafeHandles;
        /// each returned ReferenceImplPtr needs its own Destroy.
        /// </summary>
        public DataArrayExceptionType UnsafeStructReferenceGetRef(string str, bool unshareData, out ReferenceImplPtr reference)
        {
            return struct_reference_get_ref(this, str, (ulong)str.Length, unshareData, out reference);
        }

        /// <summary>
        /// The ArrayImplHandle argument is still a SafeHandle, so it cannot be released while the
        /// native call runs.
        /// </summary>
        public DataArrayExceptionType SetArrayValue(ArrayImplHandle value)
        {
            return reference_set_reference_value(this, value);
        }

        public DataArrayExceptionType StructGetFieldCopy(string index, out ArrayImplHandle copy)
        {
            return struct_get_field_copy(this, index, (ulong)index.Length, out copy);
        }
        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern IntPtr array_reference_begin_v2(ReferenceImplPtr reference, [MarshalAs(UnmanagedType.I1)] bool unshare);

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern void typed_iterator_get_pod_value(IntPtr iterator, out IntPtr value);

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern void typed_iterator_destroy_impl(IntPtr iterator);

        public DataArrayExceptionType AddIndex(ulong index)
        {
            return reference_add_index(this, index);
        }

        public DataArrayExceptionType GetArrayType(out ArrayType type)
        {
            return array_reference_get_type(this, out type);
        }

        /// <summary>
        /// Creates a begin iterator over the referenced array, reads the POD value it points at,
        /// and destroys the iterator before returning, so only the raw value outlives the call.
        /// None of these three calls returns a status code.
        /// </summary>
        public IntPtr GetFirstElementPodValue(bool unshare)
        {
            IntPtr iter  = array_reference_begin_v2(this, unshare);

            typed_iterator_get_pod_value(iter, out IntPtr podValue);
            typed_iterator_destroy_impl(iter);            

            return podValue;
        }

        [DllImport(SafeDataArrayHandle.LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_get_pod_value(ReferenceImplPtr reference, out IntPtr value);

        /// <summary>
        /// Returns the raw pointer-sized value together with the status, without interpreting
        /// either.
        /// </summary>
        public DataArrayExceptionType GetPodValue(out IntPtr value)
        {
            return reference_get_pod_value(this, out value);
        }
    }
}
