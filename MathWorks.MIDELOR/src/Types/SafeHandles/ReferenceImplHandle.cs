/*
 * Wraps a native data-array reference in a SafeHandle and exposes typed reads and writes on it:
 * array type, POD values, UTF-16 strings, char arrays, enums, structs and objects, plus navigation
 * by numeric or string index and iterator creation. Most wrappers pass the native status code to
 * ThrowOnException, so a native failure becomes a managed exception, while a few return the native
 * result directly. Values returned as handles have their own native lifetimes.
 * UnsafeStructReferenceGetRef instead returns an unowned ReferenceImplPtr that nothing releases
 * automatically.
 */
using MathWorks.MIDELOR.Exceptions;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MathWorks.MIDELOR.Types.SafeHandles
{
    /// <summary>
    /// When a native call returns one of these through an out parameter, the interop marshaller
    /// creates the instance with the implicit parameterless constructor and stores the native
    /// pointer in it.
    /// </summary>
    sealed class ReferenceImplHandle : SafeDataArrayHandle
    {
        [DllImport(LibMidelorDataArray)]
        private static extern void reference_destroy_impl(IntPtr reference);

        /// <summary>
        /// The runtime calls this at most once, only for a handle that is neither zero nor minus
        /// one, when the handle is disposed or finalized; returning true reports that the release
        /// succeeded.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            reference_destroy_impl(handle);
            return true;
        }

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_add_index(ReferenceImplHandle reference, ulong index);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_add_string_index(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.LPStr)] string index, ulong len);

        [DllImport(LibMidelorDataArray)]
        private static extern unsafe DataArrayExceptionType object_shared_copy(ReferenceImplHandle reference, out ObjectImplHandle retval, byte* msg);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType array_reference_get_type(ReferenceImplHandle reference, out ArrayType type);

        /// <summary>
        /// Each read asks the native side again; nothing is cached on the managed side.
        /// </summary>
        public ArrayType ArrayType
        {
            get
            {
                ThrowOnException(array_reference_get_type(this, out ArrayType type));
                return type;
            }
        }

        /// <summary>
        /// Changes this reference in place through the native call; no new handle is created.
        /// </summary>
        public void AddIndex(ulong index)
        {
            ThrowOnException(reference_add_index(this, index));
        }

        /// <summary>
        /// The string is marshalled as a null-terminated ANSI copy, and its managed character count
        /// is sent as the length; a null index throws NullReferenceException at index.Length before
        /// any native call is made.
        /// </summary>
        public void AddIndex(string index)
        {
            ThrowOnException(reference_add_string_index(this, index, (ulong)index.Length));
        }

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_set_reference_value(ReferenceImplHandle reference, ArrayImplHandle value);

        [DllImport(LibMidelorDataArray)]
        private static extern unsafe DataArrayExceptionType reference_set_reference_object(ReferenceImplHandle reference, ObjectImplHandle value, byte* msg);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_set_pod_value(ReferenceImplHandle reference, IntPtr value);

        [DllImport(LibMidelorDataArray)]
        private static extern unsafe DataArrayExceptionType reference_set_char16_string(ReferenceImplHandle reference, char* value, ulong length);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_set_missing_char16_string(ReferenceImplHandle reference);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType string_get_value_v2(ReferenceImplHandle reference, out IntPtr strPtr, out ulong strLen);

        [DllImport(LibMidelorDataArray)]
        private static extern void reference_get_reference_value(ReferenceImplHandle reference,[MarshalAs(UnmanagedType.I1)] bool unshareData, out ReferenceImplHandle value);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType reference_get_pod_value(ReferenceImplHandle reference, out IntPtr value);

        [DllImport(LibMidelorDataArray)]
        private static extern IteratorImplHandle array_reference_begin_v2(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.I1)] bool unshare);

        [DllImport(LibMidelorDataArray)]
        private static extern IteratorImplHandle array_reference_end_v2(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.I1)] bool unshare);

        [DllImport(LibMidelorDataArray)]
        private static extern void array_reference_shared_copy(ReferenceImplHandle reference, out ArrayImplHandle array);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType char_array_ref_get_string(ReferenceImplHandle reference, out IntPtr strPtr, out ulong strLen);

        /// <summary>
        /// While the call runs, the marshaller keeps both this handle and value from being
        /// released.
        /// </summary>
        public void SetArrayValue(ArrayImplHandle value)
        {
            ThrowOnException(reference_set_reference_value(this, value));
        }

        /// <summary>
        /// A null string is stored as a missing string rather than an empty one. Any other value is
        /// pinned with fixed so its UTF-16 characters stay in place while the native side reads
        /// value.Length of them; for example, "abc" sends three characters.
        /// </summary>
        public unsafe void SetStringValue(string value)
        {
            if (value == null)
            {
                ThrowOnException(reference_set_missing_char16_string(this));
                return;
            }

            fixed (char* str = value)
            {
                ThrowOnException(reference_set_char16_string(this, str, (ulong)value.Length));
            }
        }

        public void SetPodValue(IntPtr value)
        {
            ThrowOnException(reference_set_pod_value(this, value));
        }

        /// <summary>
        /// Copies exactly the number of UTF-16 characters reported by the native side into a new
        /// managed string; a null pointer yields null, which pairs with SetStringValue storing null
        /// as a missing string.
        /// </summary>
        public string GetStringValue()
        {
            ThrowOnException(string_get_value_v2(this, out IntPtr ptr, out ulong length));

            if (ptr == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                return Marshal.PtrToStringUni(ptr, (int)length);
            }
        }

        /// <summary>
        /// Follows the same flow as GetStringValue, but reads a char array reference through
        /// char_array_ref_get_string.
        /// </summary>
        public string GetCharArrayValue()
        {
            ThrowOnException(char_array_ref_get_string(this, out IntPtr ptr, out ulong length));

            if (ptr == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                return Marshal.PtrToStringUni(ptr, (int)length);
            }
        }

        /// <summary>
        /// The unshare flag is passed straight to the native call; the returned handle releases its
        /// own native reference independently of this one.
        /// </summary>
        public ReferenceImplHandle GetReferenceValue(bool unshare)
        {
            reference_get_reference_value(this, unshare, out ReferenceImplHandle retVal);
            return retVal;
        }

        /// <summary>
        /// Returns the native shared copy of the referenced array as a separate ArrayImplHandle.
        /// </summary>
        public ArrayImplHandle GetArrayValue()
        {
            array_reference_shared_copy(this, out ArrayImplHandle retVal);
            return retVal;
        }

        /// <summary>
        /// Returns the raw pointer-sized value without interpreting it; the caller decides what
        /// type it holds.
        /// </summary>
        public IntPtr GetPodValue()
        {
            ThrowOnException(reference_get_pod_value(this, out IntPtr value));

            return value;
        }

        /// <summary>
        /// Returns a shared copy of the referenced object, so a handle object stays the same
        /// object while the returned handle owns its own native lifetime.
        /// </summary>
        public unsafe ObjectImplHandle GetObjectValue()
        {
            ThrowOnException(object_shared_copy(this, out ObjectImplHandle retVal, null));
            return retVal;
        }

        /// <summary>
        /// The message buffer argument is passed as null here, as in GetObjectValue.
        /// </summary>
        public unsafe void SetObjectValue(ObjectImplHandle value)
        {
            ThrowOnException(reference_set_reference_object(this, value, null));
        }

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType struct_get_field_copy(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.LPStr)] string stringIndex, ulong stringIndexLen, out ArrayImplHandle retval);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType struct_reference_get_index(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.LPStr)] string stringIndex, ulong stringIndexLen, out ulong retval);

        [DllImport(LibMidelorDataArray)]
        private static extern IteratorImplHandle struct_reference_begin(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.I1)] bool unshareData);

        [DllImport(LibMidelorDataArray)]
        private static extern IteratorImplHandle struct_reference_end(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.I1)] bool unshareData);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType struct_reference_get_ref(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.LPStr)] string str, 
            ulong stringLength, [MarshalAs(UnmanagedType.I1)] bool unshareData, out ReferenceImplHandle retval);

        /// <summary>
        /// Binds the same native entry point as struct_reference_get_ref but receives the result as
        /// a ReferenceImplPtr, so no SafeHandle is created and nothing releases the returned
        /// reference automatically.
        /// </summary>
        [DllImport(LibMidelorDataArray, EntryPoint = "struct_reference_get_ref")]
        private static extern DataArrayExceptionType unsafe_struct_reference_get_ref(ReferenceImplHandle reference, [MarshalAs(UnmanagedType.LPStr)] string str,
           ulong stringLength, [MarshalAs(UnmanagedType.I1)] bool unshareData, out ReferenceImplPtr retval);


        /// <summary>
        /// Field names are marshalled as ANSI strings with their managed character count as the
        /// length, as in AddIndex(string).
        /// </summary>
        public ArrayImplHandle StructGetFieldCopy(string index)
        {
            ThrowOnException(struct_get_field_copy(this, index, (ulong)index.Length, out var retval));
            return retval;
        }

        public ulong StructReferenceGetIndex(string index)
        {
            ThrowOnException(struct_reference_get_index(this, index, (ulong)index.Length, out var retval));
            return retval;
        }

        /// <summary>
        /// Unlike StructReferenceGetRef, this returns the native status code instead of throwing.
        /// The caller checks it before using retval and releases retval with
        /// ReferenceImplPtr.Destroy.
        /// </summary>
        public DataArrayExceptionType UnsafeStructReferenceGetRef(string str, bool unshareData, out ReferenceImplPtr retval)
        {
            return unsafe_struct_reference_get_ref(this, str, (ulong)str.Length, unshareData, out retval);  
        }

        public IteratorImplHandle StructRefrenceBegin(bool unshareData)
        {
            return struct_reference_begin(this, unshareData);
        }

        public IteratorImplHandle StructRefrenceEnd(bool unshareData)
        {
            return struct_reference_end(this, unshareData);
        }

        /// <summary>
        /// Throws on a native failure; on success the returned handle owns the field reference,
        /// unlike the result of UnsafeStructReferenceGetRef.
        /// </summary>
        public ReferenceImplHandle StructReferenceGetRef(string str, bool unshareData)
        {
            ThrowOnException(struct_reference_get_ref(this, str, (ulong)str.Length, unshareData, out var refrence));
            return refrence;
        }

        /// <summary>
        /// Only ArrayBegin defaults unshare to false; ArrayEnd requires the caller to pass it.
        /// </summary>
        public IteratorImplHandle ArrayBegin(bool unshare = false)
        {
            return array_reference_begin_v2(this, unshare);
        }

        public IteratorImplHandle ArrayEnd(bool unshare)
        {
            return array_reference_end_v2(this, unshare);
        }

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType enum_get_value(ReferenceImplHandle impl, out IntPtr str, out ulong strlen);

        [DllImport(LibMidelorDataArray)]
        private static extern DataArrayExceptionType enum_set_value(ReferenceImplHandle impl, [MarshalAs(UnmanagedType.LPStr)] string str, ulong strlen);

        [DllImport(LibMidelorDataArray)]
        private static extern void enum_array_get_value(ReferenceImplHandle impl, out IntPtr str, out ulong strlen);

        /// <summary>
        /// Enum names come back as an ANSI byte buffer plus a length and are copied with
        /// PtrToStringAnsi, unlike the UTF-16 strings read above.
        /// </summary>
        public string EnumGetValue()
        {
            ThrowOnException(enum_get_value(this, out IntPtr ptr, out var length));

            return Marshal.PtrToStringAnsi(ptr, (int)length);
        }

        /// <summary>
        /// Sends the enum name as an ANSI string with its managed character count as the length.
        /// </summary>
        public void EnumSetValue(string enumValue)
        {
            ThrowOnException(enum_set_value(this, enumValue, (ulong)enumValue.Length));
        }

        /// <summary>
        /// Does the same read as EnumGetValue for an enum array, but the native call returns no
        /// status, so nothing is thrown here.
        /// </summary>
        public string EnumArrayGetValue()
        {
            enum_array_get_value(this, out IntPtr ptr, out var length);

            return Marshal.PtrToStringAnsi(ptr, (int)length);
        }
    }
}
