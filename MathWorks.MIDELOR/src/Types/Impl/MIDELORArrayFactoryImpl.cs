/*
 * Converts values in both directions between .NET objects and MIDELOR arrays reached through
 * native handles. A static constructor fills four shared lookup tables from nested converter
 * classes. ManagedToMIDELOR picks a converter from the runtime type, then from an array's element
 * type, then from anonymous types, enum and class attributes, and generic dictionaries.
 * MIDELORToManaged picks one from the pair of MIDELOR array type and requested .NET type.
 * ConversionHelpers walks elements with the first dimension varying fastest and reorders numeric
 * data between that column-major layout and .NET's row-major arrays. Each instance owns one native
 * factory handle, and after Dispose its two public entry points throw.
 */
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using static MathWorks.MIDELOR.Types.Impl.MIDELORArrayFactoryImpl.MIDELOREnumConverters;

namespace MathWorks.MIDELOR.Types.Impl
{
    internal sealed partial class MIDELORArrayFactoryImpl : MIDELORArrayFactory, IDisposable
    {
        // Managed to MIDELOR converters for different data types
        private delegate MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ManagedToMIDELORConverter(
            MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
            object managedObject,
            Type managedType);

        // Managed arrays to MIDELOR converters
        private delegate MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ManagedToMIDELORArrayConverter(
            MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
            Array array,
            Type arrayType,
            Type elementType);


        // MIDELOR to Managed converters for different data types
        private delegate object MIDELORToManagedConverter(
            MIDELORProvider midelor,
            MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
            MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
            ArrayType midelorType,
            Type targetType);

        // MIDELOR arrays to Managed converters
        private delegate object MIDELORToManagedArrayConverter(
            MIDELORProvider midelor,
            MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
            MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
            ArrayType midelorType,
            Type targetType,
            Type targetElementType);


        /// <summary>
        /// Keyed by the exact runtime type of a non-array object. Because the lookup compares
        /// GetType() for equality, a derived type does not match its base's entry and goes on to
        /// the attribute and dictionary checks instead. The table is filled only in the static
        /// constructor, and Dictionary.Add throws on a repeated key, so registering one type twice
        /// makes type initialization fail.
        /// </summary>
        private static readonly Dictionary<Type, ManagedToMIDELORConverter> ManagedToMIDELORConverters = new Dictionary<Type, ManagedToMIDELORConverter>();
        /// <summary>
        /// Keyed by the element type of a .NET array and consulted only after the exact-type table
        /// misses and the object is an array; for example a double[,] is found here under
        /// typeof(double), and an object[] under typeof(object) for cells.
        /// </summary>
        private static readonly Dictionary<Type, ManagedToMIDELORArrayConverter> ManagedToMIDELORArrayConverters = new();
        /// <summary>
        /// Keyed by the pair of MIDELOR array type and requested .NET type. The requested type may
        /// be a scalar, a 1-D array type registered for vectors, System.Array, Nullable&lt;T&gt;,
        /// or a wrapper such as MIDELORStruct. It is searched before the array-element table, so an
        /// exact entry such as (DOUBLE, double[]) wins over the N-D path.
        /// </summary>
        private static readonly Dictionary<(ArrayType, Type), MIDELORToManagedConverter> MIDELORToManagedConverters = new();
        /// <summary>
        /// Keyed by MIDELOR array type and the element type of a requested .NET array; used when
        /// the requested type is an array type with no exact entry in the previous table, so
        /// double[,] from a double array resolves through (DOUBLE, double).
        /// </summary>
        private static readonly Dictionary<(ArrayType, Type), MIDELORToManagedArrayConverter> MIDELORToManagedArrayConverters = new();
        /// <summary>
        /// Read by ConversionHelpers.Memcpy to choose which C runtime library supplies memcpy.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Set once by Dispose and checked by both instance entry points, so a call after disposal
        /// throws ObjectDisposedException before the released factory handle is used.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Native factory owned by this instance; it is passed into every static converter that
        /// allocates MIDELOR arrays and is released in Dispose.
        /// </summary>
        private readonly MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle _factory;

        /// <summary>
        /// Runs once, before the type is first used. Each Register call adds to the shared tables
        /// with Add, so no two converter classes may register the same key. Dictionary and enum
        /// conversions register nothing here; they are reached through explicit checks in the two
        /// dispatch methods.
        /// </summary>
        static MIDELORArrayFactoryImpl()
        {
            BasicConverters.Register();
            NumericConverters.Register();
            StringConverters.Register();
            CellConverters.Register();
            ObjectConverters.Register();
            StructConverters.Register();
        }

        /// <summary>
        /// Each instance creates its own native factory, while the converter tables are static and
        /// shared by all instances.
        /// </summary>
        public MIDELORArrayFactoryImpl()
        {
            _factory = MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle.ArrayFactoryCreate();
        }

        public void Dispose()
        {
            // Calls after the first do nothing, so the factory handle is released only once.
            if (_disposed == false)
            {
                _factory.Dispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Checks for disposal, then runs the static dispatch with this instance's factory.
        /// </summary>
        internal override MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ManagedToMIDELOR(object managedObject)
        {
            if(_disposed)
            {
                throw new ObjectDisposedException(nameof(MIDELORArrayFactoryImpl));
            }

            return ManagedToMIDELOR(_factory, managedObject);
        }

        /// <summary>
        /// Used by the entry point and recursively by the cell, struct and dictionary converters
        /// for nested values. Checks run in a fixed order: null, FevalTaskResult, MIDELORPackage,
        /// the exact-type table, then arrays (by element type, anonymous, enum, proxy class), then
        /// non-array anonymous types, enums, proxy classes and dictionaries. The first match wins,
        /// and any type matching none of them throws an unsupported-type exception.
        /// </summary>
        private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ManagedToMIDELOR(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, object managedObject)
        {
            // Explicit handling for null
            if (managedObject == null)
            {
                // Null becomes an empty double array, so a null inside an object[] becomes a cell
                // holding an empty double array instead of raising an error.
                return factory.CreateEmptyArray(ArrayType.DOUBLE);
            }

            // FevalTaskResult check must be first, because it is both an object, but you create a 1x1 Arrayimpl
            if (managedObject is FevalTaskResult result)
            {
                // A single output is passed on as the result's own handle; results with zero or
                // several outputs have to be unpacked by the caller first.
                if (result.Outputs.Length == 1)
                {
                    return result.Outputs[0];
                }
                else
                {
                    throw MIDELORException.FromMustUnpackOutputsForFunctionInput();
                }
            }

            // The runtime type, not the declared type, drives every lookup below.
            var managedType = managedObject.GetType();

            // throw error for MIDELORPackage
            if (managedType.Equals(typeof(MIDELORPackage)))
            {
                // A package cannot be passed as a value, and it is refused with its own error
                // before any table lookup.
                throw MIDELORException.FromMidelorPackageAsFunctionInput();
            }

            // Assigned inside the else-if condition further down, so the attribute is read once
            // for both the test and the conversion.
            MIDELOREnumAttribute enumAttr;

            // Check if we have a converter for this managed type
            if (ManagedToMIDELORConverters.TryGetValue(managedType, out var converter))
            {
                // Registered scalar types, MIDELORArray, MIDELORObject, MIDELORStruct and raw handles
                // all resolve here in one lookup.
                return converter(factory, managedObject, managedType);
            }
            else if (managedType.IsArray)
            {
                // For object[] the element type is typeof(object), which maps to the cell
                // converter. A jagged double[][] has element type double[], which matches no table
                // entry and no attribute, so it ends in the unsupported-type error.
                var array = managedObject as Array;
                var elementType = managedType.GetElementType();
                // Check if we have a converter for this managed type and array optimized
                if (ManagedToMIDELORArrayConverters.TryGetValue(elementType, out var arrayConverter))
                {
                    // Registered element types are the numeric, bool, char and Complex types,
                    // string, object, MIDELORStruct and MIDELORObject.
                    return arrayConverter(factory, array, managedType, elementType);
                }
                // Check if we have an anonymous type construct an array of structs
                else if (MIDELORStruct.CheckIfAnonymousType(elementType))
                {
                    // For example new[] { new { a = 1 }, new { a = 2 } } becomes a 1x2 struct
                    // array with the single field a.
                    return StructConverters.AnonymousTypeArray_to_MidelorStructArray(factory, array);
                }
                // Check if we have a enum type construct an array of enum
                else if (elementType.GetCustomAttribute<MIDELOREnumAttribute>(false) != null)
                {
                    // Enum element types are recognised only by their attribute, so an array of a
                    // plain .NET enum without MIDELOREnumAttribute reaches the unsupported-type
                    // error.
                    return NetEnumArray_to_MidelorEnumArray(factory, array, managedType, elementType);
                }
                // Check if the type has the MIDELORClassAttribute construct an array of object
                else if (elementType.GetCustomAttribute<MIDELORClassAttribute>(false) != null)
                {
                    // Proxy arrays are seeded from their first element, so an empty proxy array
                    // throws inside the converter.
                    return ObjectConverters.GeneratedNETClassArray_to_MidelorMidelorObject(factory, array, managedType, elementType);
                }
            }
            //  Check if we have an anonymous type construct a struct
            else if (MIDELORStruct.CheckIfAnonymousType(managedType))
            {
                // A single anonymous object becomes a 1x1 struct whose fields are its public
                // properties.
                return StructConverters.AnonymousType_to_MidelorStruct(factory, managedObject);
            }
            // Check if we have a enum type construct a enum
            else if ((enumAttr = managedType.GetCustomAttribute<MIDELOREnumAttribute>(false)) != null)
            {
                // The attribute's Name supplies the MIDELOR class name here, while the array path
                // passes the element type's full name.
                return MIDELOREnumConverters.NetEnum_to_MidelorEnum(factory, managedObject, managedType, enumAttr.Name);
            }
            // Check if the type has the MIDELORClassAttribute construct an object
            else if (managedType.GetCustomAttribute<MIDELORClassAttribute>(false) != null)
            {
                // The proxy's MIDELORObject is read from its private _objrep field, and the handle
                // it holds is returned; no new MIDELOR data is created.
                return ObjectConverters.GeneratedNetClass_to_MidelorMidelorObject(factory, managedObject, managedType);
            }
            else if (DictionaryConverters.ImplementsIDictionary(managedType))
            {
                // Only types implementing the generic IDictionary<,> qualify; a non-generic
                // Hashtable does not.
                return DictionaryConverters.NetDictionary_to_MidelorDictionary(factory, managedObject, managedType);
            }

            // If not supported throw a error
            throw MIDELORException.FromUnsupportedType(managedType);
        }

        /// <summary>
        /// The MIDELORProvider is passed through so that the wrapper objects the converters create
        /// can refer back to it.
        /// </summary>
        internal override object MIDELORToManaged(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, Type targetType) 
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(MIDELORArrayFactoryImpl));
            }

            return MIDELORToManaged(midelor, _factory, arrayHandle, targetType);
        }

        /// <summary>
        /// Resolution order: a MIDELORArray target accepts anything; next an exact (array type,
        /// target type) converter; for array targets an element converter, then enum and proxy
        /// element types; for other targets enums, proxy classes and dictionaries. typeof(Array)
        /// itself is not an array type in reflection, so requests for System.Array are served only
        /// by exact (type, Array) entries.
        /// </summary>
        private static object MIDELORToManaged(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, Type targetType)
        {
            // Read once; every lookup below keys on it. A 1x1 double asked for as int finds no
            // (DOUBLE, int) entry, is not an array target, and fails the enum, class and
            // dictionary checks, so it ends in the invalid-cast exception.
            var arrayType = arrayHandle.ArrayType;
            
            // A MIDELORArray target wraps the handle as it is, so no data is converted and any
            // engine type is accepted.
            if (targetType.Equals(typeof(MIDELORArray)))
            {
                return new MIDELORArray(midelor, arrayHandle);
            }
            else if (MIDELORToManagedConverters.TryGetValue((arrayType, targetType), out var converter))
            {
                // For example a 1x1 int16 asked for as long matches the widening entry (INT16,
                // long) and returns a long.
                return converter(midelor, factory, arrayHandle, arrayType, targetType);
            }
            else if (targetType.IsArray)
            {
                var elementType = targetType.GetElementType();
                // Element-type key: a 2x3 double array asked for as double[,] matches (DOUBLE,
                // double) and returns a 2x3 double[,].
                if (MIDELORToManagedArrayConverters.TryGetValue((arrayType, elementType), out var arrayConverter))
                {
                    return arrayConverter(midelor, factory, arrayHandle, arrayType, targetType, elementType);
                }
                else if (arrayType == ArrayType.ENUM && elementType.GetCustomAttribute<MIDELOREnumAttribute>(false) != null)
                {
                    // Enum arrays need both the ENUM array type and the attribute on the element
                    // type; a plain enum element type falls through to the error.
                    return MidelorEnumArray_to_NetEnumArray(midelor, factory, arrayHandle, arrayType, targetType, elementType);
                }
                else if (elementType.GetCustomAttribute<MIDELORClassAttribute>(false) != null)
                {
                    // Proxy-class element arrays are matched only by attribute; the MIDELOR array
                    // type is not checked here.
                    return ObjectConverters.MidelorMidelorObject_to_GeneratedNetObjectArray(midelor, factory, arrayHandle, arrayType, targetType, elementType);
                }
            }
            else
            {
                // Targets that are neither arrays, MIDELORArray nor keys in the exact table.
                if (arrayType == ArrayType.ENUM && targetType.GetCustomAttribute<MIDELOREnumAttribute>(false) != null)
                {
                    return MidelorEnum_to_NetEnum(midelor, factory, arrayHandle, arrayType, targetType);
                }
                else if (targetType.GetCustomAttribute<MIDELORClassAttribute>(false) != null)
                {
                    return ObjectConverters.MidelorMidelorObject_to_GeneratedNetObjectScalar(midelor, factory, arrayHandle, arrayType, targetType);
                }
                else if (DictionaryConverters.CanConvertFromMidelorDict(arrayHandle, targetType, out var dictionaryDataRef))
                {
                    // The data reference produced by the check belongs to this method from here
                    // on, and the using disposes it whether the conversion returns or throws.
                    using (dictionaryDataRef)
                    {
                        return DictionaryConverters.MidelorDict_to_NetDict(midelor, factory, arrayHandle, targetType, dictionaryDataRef);
                    }
                }
            }

            // Reached for every unmatched pair, including array targets whose element type fits
            // none of the three array rules.
            throw MIDELORException.FromInvalidCast(arrayHandle, targetType);
        }

        /// <summary>
        /// Scalar objects become MIDELORObject and scalar structs become MIDELORStruct so callers can
        /// reach properties or fields directly. Every other value, and every non-scalar array,
        /// stays a plain MIDELORArray.
        /// </summary>
        internal override object WrapArrayImplHandle(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle array)
        {
            if (array.IsScalar)
            {
                switch (array.ArrayType)
                {
                    case ArrayType.OBJECT:
                    case ArrayType.VALUE_OBJECT:
                    case ArrayType.HANDLE_OBJECT_REF:
                        return new MIDELORObject(midelor, array);

                    case ArrayType.STRUCT:
                        // This goes through the provider's ArrayFactory rather than this instance,
                        // so the struct lookup and disposal check are those of
                        // midelor.ArrayFactory.
                        return midelor.ArrayFactory.MIDELORToManaged(midelor, array, typeof(MIDELORStruct)) as MIDELORStruct;

                    default:
                        return new MIDELORArray(midelor, array);
                }
            }

            return new MIDELORArray(midelor, array);
        }

        /// <summary>
        /// Byte width of one element as it lies in a .NET array, used to size block copies.
        /// Marshal.SizeOf reports marshalled sizes (1 for char, 4 for bool), which differ from the
        /// in-memory sizes of 2 and 1, hence the two special cases.
        /// </summary>
        private static int GetElementSizeInBytes(Type type)
        {
            // char is stored as UTF-16 and logical as a single byte
            if (type.Equals(typeof(char)))
            {
                return 2;
            }

            if (type.Equals(typeof(bool)))
            {
                return 1;
            }

            // For the other registered numeric types, including Complex at 16 bytes, the
            // marshalled size and the in-memory size agree.
            return Marshal.SizeOf(type);
        }

        /// <summary>
        /// Fills the caller's span, which must hold at least max(rank, 2) entries, and returns that
        /// same span. MIDELOR arrays here always have at least two dimensions, so a length-N 1-D
        /// array is given the shape 1xN; higher ranks copy the .NET lengths in order, so a
        /// double[2,3,4] gives 2x3x4.
        /// </summary>
        private static Span<ulong> GetMidelorArrayDimsFromNetArray(Array array, Span<ulong> preallocatedDims)
        {
            // A one dimensional .NET array becomes a 1xN MIDELOR row vector
            if (array.Rank == 1)
            {
                preallocatedDims[0] = 1;
                preallocatedDims[1] = (ulong)array.Length;
                return preallocatedDims;
            }

            // Rank 2 and above fill exactly Rank entries.
            for (int d = 0; d < array.Rank; ++d)
            {
                preallocatedDims[d] = (ulong)array.GetLength(d);
            }

            return preallocatedDims;
        }

        /// <summary>
        /// Advances a multi-dimensional subscript by one step with the first dimension changing
        /// fastest, carrying into the next dimension when one reaches its extent. For dims 2x3 the
        /// sequence is (0,0),(1,0),(0,1),(1,1),(0,2),(1,2); stepping past the last resets all
        /// subscripts to 0 and returns false, which ends the do-while loops that use it.
        /// </summary>
        private static bool IncrementIndex(Span<int> indices, ReadOnlySpan<ulong> dimensions)
        {
            for (int d = 0; d < indices.Length; ++d)
            {
                // Callers only step through non-empty arrays, where every extent is at least 1, so
                // subtracting one from the unsigned extent cannot wrap.
                if ((ulong)indices[d] < dimensions[d] - 1)
                {
                    ++indices[d];
                    return true;
                }

                indices[d] = 0;
            }

            return false;
        }

        /// <summary>
        /// Same walk for int extents read from a .NET array.
        /// </summary>
        private static bool IncrementIndex(Span<int> indices, ReadOnlySpan<int> dimensions)
        {
            for (int d = 0; d < indices.Length; ++d)
            {
                if (indices[d] < dimensions[d] - 1)
                {
                    ++indices[d];
                    return true;
                }

                indices[d] = 0;
            }

            return false;
        }

        /// <summary>
        /// Rank to give the .NET result: the requested array type's rank, or, when the target is
        /// not an array type (System.Array or object), the MIDELOR array's own rank. A 1x5 MIDELOR
        /// array requested as Array therefore yields a two-dimensional [1,5] array.
        /// </summary>
        private static int GetArrayRank(Type arrayType, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle handle)
        {
            if (!arrayType.IsArray)
            {
                return (int)handle.Rank;
            }

            return arrayType.GetArrayRank();
        }

        /// <summary>
        /// Boxes the element at the given subscript. The fixed-arity GetValue overloads avoid
        /// allocating an index array for ranks up to 3; higher ranks copy the span into a new
        /// int[].
        /// </summary>
        private static object GetArrayValueOptimized(Array array, ReadOnlySpan<int> index)
        {
            switch (array.Rank)
            {
                case 1:
                    return array.GetValue(index[0]);
                case 2:
                    return array.GetValue(index[0], index[1]);
                case 3:
                    return array.GetValue(index[0], index[1], index[2]);
                default:
                    return array.GetValue(index.ToArray());
            }
        }

        /// <summary>
        /// Returns the element at subscript all zeros, or null for an empty array; the struct-array
        /// converter turns that null into its invalid-struct-array error.
        /// </summary>
        private static object GetFirstElementInArray(Array array)
        {
            if (array.Length == 0)
            {
                return null;
            }

            switch (array.Rank)
            {
                case 1:
                    return array.GetValue(0);
                case 2:
                    return array.GetValue(0, 0);
                case 3:
                    return array.GetValue(0, 0, 0);
                default:
                    return array.GetValue(new int[array.Rank]);
            }
        }

        /// <summary>
        /// Mirror of GetArrayValueOptimized for writes; the value must be assignable to the array's
        /// element type or Array.SetValue throws.
        /// </summary>
        private static void SetArrayValueOptimized(Array array, ReadOnlySpan<int> index, object value)
        {
            switch (array.Rank)
            {
                case 1:
                    array.SetValue(value, index[0]);
                    break;
                case 2:
                    array.SetValue(value, index[0], index[1]);
                    break;
                case 3:
                    array.SetValue(value, index[0], index[1], index[2]);
                    break;
                default:
                    array.SetValue(value, index.ToArray());
                    break;
            }
        }

        /// <summary>
        /// Copies each .NET dimension length into the caller's span, which needs at least Rank
        /// entries.
        /// </summary>
        private static Span<int> GetNetArrayDimensionsOptimized(Array array, Span<int> preallocatedDims)
        {
            for (int d = 0; d < array.Rank; ++d)
            {
                preallocatedDims[d] = array.GetLength(d);
            }

            return preallocatedDims;
        }

        // Basic data transfer, such as scalar single and vector of double, etc.
        private static class BasicConverters
        {
            /// <summary>
            /// Both entries return a handle the caller already holds, unchanged; no MIDELOR data is
            /// created or copied.
            /// </summary>
            public static void Register()
            {
                ManagedToMIDELORConverters.Add(typeof(MIDELORArray), ConvertMidelorArray);
                // A raw ArrayImplHandle may itself be passed as an argument and is forwarded as it
                // is.
                ManagedToMIDELORConverters.Add(typeof(MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle), ConvertArrayImplHandle);
            }

            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ConvertMidelorArray(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, object managedObject, Type managedType)
            {
                return (managedObject as MIDELORArray).ArrayImplHandle;
            }

            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ConvertArrayImplHandle(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, object managedObject, Type managedType)
            {
                return managedObject as MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle;
            }
        }

        private static class CellConverters
        {
            /// <summary>
            /// Maps object[] of any rank to a cell array, and cell arrays back to object arrays of
            /// the requested rank or, for an Array request, of the MIDELOR array's rank.
            /// </summary>
            public static void Register()
            {
                ManagedToMIDELORArrayConverters.Add(typeof(object), SystemObjectArray_to_CellArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.CELL, typeof(object)), Cell_to_ObjectArray);
                MIDELORToManagedConverters.Add((ArrayType.CELL, typeof(Array)), Cell_to_SystemArray);
            }

            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle SystemObjectArray_to_CellArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                Array array,
                Type arrayType,
                Type elementType)
            {
                // The cell array is created with the .NET array's shape and then filled cell by
                // cell through the callback.
                return ConversionHelpers.NetArray_to_MidelorArray(
                    factory,
                    array,
                    ArrayType.CELL,
                    (arr, value, index) =>
                    {
                        // Each element goes through the full dispatch, so a cell may hold numbers,
                        // strings, structs, a nested object[] (a nested cell) or null (an empty
                        // double).
                        var convertedValue = ManagedToMIDELOR(factory, value);
                        MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                        // The reference addresses the cell at this subscript in the new cell
                        // array; when it cannot be created, the cell is left unset.
                        if (arr.UnsafeCreateReference(index, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                        {
                            refData.SetArrayValue(convertedValue);
                        }

                        // Destroyed on both paths, after the value has been stored.
                        refData.Destroy();
                        // Only dispose if we created it.
                        // MIDELORArray is holding on to them in that case
                        if (!(value is MIDELORArray))
                        {
                            convertedValue.Dispose();
                        }
                    });
            }

            /// <summary>
            /// Each cell is wrapped by WrapArrayImplHandle, so a scalar struct cell yields
            /// MIDELORStruct, a scalar object cell yields MIDELORObject, and anything else yields
            /// MIDELORArray.
            /// </summary>
            private static object Cell_to_ObjectArray(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType,
                Type targetElementType)
            {
                // The element type is object, so the result is an object array shaped like the
                // cell array: a 2x2 cell requested as object[,] gives a 2x2 object[,], while
                // asking for object[] from it throws an invalid-rank exception because its leading
                // 2 cannot be trimmed.
                return ConversionHelpers.MidelorArray_to_NetArray(
                        arrayHandle,
                        targetType,
                        targetElementType,
                        (arr, index) =>
                        {
                            object value = null;
                            using (var refData = arr.CreateReference(index))
                            {
                                // The value read from the cell is wrapped by the provider's
                                // factory, which decides the wrapper as the summary above
                                // describes.
                                value = midelor.ArrayFactory.WrapArrayImplHandle(midelor, refData.GetArrayValue());
                            }

                            return value;
                        });
            }

            private static object Cell_to_SystemArray(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // typeof(object) as the element type together with the Array target makes the
                // result's rank follow the MIDELOR array.
                return Cell_to_ObjectArray(midelor, factory, arrayHandle, midelorType, targetType, typeof(object));
            }
        }

        private static class StringConverters
        {
            /// <summary>
            /// A MIDELOR string array can be requested as a scalar string, as an N-D string[], or as
            /// Array. A char array converts only to a scalar string, and a cell array converts to
            /// string[] only when every cell holds char.
            /// </summary>
            public static void Register()
            {
                // string
                ManagedToMIDELORConverters.Add(typeof(string), ScalarSystemString_to_MidelorString);
                // A string array of any rank becomes a MIDELOR string array of the same shape, one
                // element at a time through SetStringValue.
                ManagedToMIDELORArrayConverters.Add(typeof(string), NDSystemString_to_MidelorString);
                MIDELORToManagedConverters.Add((ArrayType.MIDELOR_STRING, typeof(string)), MidelorString_to_ScalarSystemString);
                MIDELORToManagedConverters.Add((ArrayType.MIDELOR_STRING, typeof(Array)), MidelorString_to_NDSystemString);
                MIDELORToManagedArrayConverters.Add((ArrayType.MIDELOR_STRING, typeof(string)), MidelorString_to_NDSystemString);
                // Char arrays can be read only as a single string; there is no (CHAR, string)
                // array entry, so a string[] request on a char array ends in the invalid-cast
                // error.
                MIDELORToManagedConverters.Add((ArrayType.CHAR, typeof(string)), MidelorChar_to_ScalarSystemString);
                // Cell arrays are readable as string[] through this entry, with the per-cell check
                // in MidelorCellstr_to_SystemStringArray.
                MIDELORToManagedArrayConverters.Add((ArrayType.CELL, typeof(string)), MidelorCellstr_to_SystemStringArray);
            }

            /// <summary>
            /// Per-element callback for MidelorArray_to_NetArray; it returns null when no reference
            /// to the element can be made, which leaves that .NET slot null.
            /// </summary>
            private static object GetStringValue(MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ReadOnlySpan<int> index)
            {
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                if (arrayHandle.UnsafeCreateReference(index, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                {
                    string stringValue;
                    refData.GetStringValue(out stringValue);
                    refData.Destroy();
                    return stringValue;
                }

                refData.Destroy();
                return null;
            }

            /// <summary>
            /// Per-element callback for NetArray_to_MidelorArray; a null element, or any non-string
            /// one, is passed on as null because of the as-cast.
            /// </summary>
            private static void SetStringValue(MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, object value, ReadOnlySpan<int> index)
            {
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                if (arrayHandle.UnsafeCreateReference(index, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                {
                    refData.SetStringValue(value as string);
                }

                refData.Destroy();
            }

            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ScalarSystemString_to_MidelorString(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, object managedObject, Type managedType)
            {
                // A single .NET string becomes a scalar MIDELOR string, not a char array.
                return factory.CreateScalarString(managedObject as string);
            }

            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NDSystemString_to_MidelorString(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, Array array, Type arrayType, Type elementType)
            {
                // Shape follows GetMidelorArrayDimsFromNetArray, so new[] { "a", "b" } becomes a
                // 1x2 string array.
                return ConversionHelpers.NetArray_to_MidelorArray(factory, array, ArrayType.MIDELOR_STRING, SetStringValue);
            }

            /// <summary>
            /// Serves string[] requests on a cell array: each cell must hold a char array, which is
            /// read as one string into the slot for that subscript.
            /// </summary>
            private static object MidelorCellstr_to_SystemStringArray(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType, Type targetElementType)
            {
                return ConversionHelpers.MidelorArray_to_NetArray(
                    arrayHandle,
                    targetType,
                    targetElementType,
                    (array, index) =>
                    {
                        string value = null;
                        MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                        // If the reference to a cell cannot be created, the slot stays null and no
                        // error is raised.
                        if (array.UnsafeCreateReference(index, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                        {
                            ArrayType elementType;
                            if (refData.GetArrayType(out elementType) == DataArrayExceptionType.NO_EXCEPTION && elementType == ArrayType.CHAR)
                            {
                                refData.GetCharArrayValue(out value);
                            }
                            else
                            {
                                // The reference is destroyed before throwing, so the error path
                                // does not leave it open.
                                refData.Destroy();
                                throw MIDELORException.FromExpectedCellstring(targetType);
                            }
                        }

                        refData.Destroy();
                        return value;
                    });
            }

            /// <summary>
            /// Reads a char vector as UTF-16 text directly from the memory of its elements.
            /// </summary>
            private static object MidelorChar_to_ScalarSystemString(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // Convert [] to empty string
                if(arrayHandle.NumberOfElements == 0)
                {
                    return string.Empty;
                }
                // if the midelorArray is not a vector it cannot convert to C# string which is scalar
                else if (!arrayHandle.IsVector)
                {
                    throw MIDELORException.FromNonVectorToArrayCast(targetType);
                }

                // Reference to the first element; its pointer is taken as the start of
                // NumberOfElements consecutive UTF-16 units, so a 1x5 char array holding hello
                // yields "hello".
                using (var refData = arrayHandle.CreateReference(0))
                {
                    IntPtr ptr = refData.GetPodValue();
                    int length = (int)arrayHandle.NumberOfElements;
                    return Marshal.PtrToStringUni(ptr, length);
                }
            }

            /// <summary>
            /// Only a 1x1 string array converts to a .NET string; a 1x3 string array must be
            /// requested as string[] or Array.
            /// </summary>
            private static object MidelorString_to_ScalarSystemString(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                if (!arrayHandle.IsScalar)
                {
                    throw MIDELORException.FromArrayToScalarCast(targetType);
                }

                using (var refData = arrayHandle.CreateReference(0))
                {
                    return refData.GetStringValue();
                }
            }

            /// <summary>
            /// GetStringValue is the per-element callback; the shape follows the requested rank as
            /// in the other N-D conversions.
            /// </summary>
            private static object MidelorString_to_NDSystemString(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType, Type elementType)
            {
                return ConversionHelpers.MidelorArray_to_NetArray(arrayHandle, targetType, elementType, GetStringValue);
            }

            private static object MidelorString_to_NDSystemString(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // Used for Array requests, so the resulting string array takes the MIDELOR array's
                // rank.
                return MidelorString_to_NDSystemString(midelor, factory, arrayHandle, midelorType, targetType, typeof(string));
            }
}

        private static partial class StructConverters
        {
            /// <summary>
            /// A struct maps to MIDELORStruct when scalar, and to MIDELORStruct[] or Array for any
            /// shape.
            /// </summary>
            public static void Register()
            {
                
                // A MIDELORStruct passes on the handle it already holds, as a MIDELORArray does.
                ManagedToMIDELORConverters.Add(typeof(MIDELORStruct), NetStruct_to_MidelorStruct);
                // A MIDELORStruct[] of any rank becomes one struct array whose fields are taken
                // from its first element.
                ManagedToMIDELORArrayConverters.Add(typeof(MIDELORStruct), NetStructArray_to_MidelorStructArray);
                MIDELORToManagedConverters.Add((ArrayType.STRUCT, typeof(MIDELORStruct)), MidelorStruct_to_NetStruct);
                MIDELORToManagedConverters.Add((ArrayType.STRUCT, typeof(Array)), MidelorStruct_to_SystemArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.STRUCT, typeof(MIDELORStruct)), MidelorStructArray_to_NetStructArray);
            }

            private static object MidelorStruct_to_SystemArray(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // Array requests use MIDELORStruct as the element type, so the rank of the result
                // follows the MIDELOR struct array.
                return MidelorStructArray_to_NetStructArray(midelor, factory, arrayHandle, midelorType, targetType, typeof(MIDELORStruct));
            }

            /// <summary>
            /// Creates the struct array first, with one field per public property of the element
            /// type, then fills each element's fields by reading those properties and converting
            /// each value through the full dispatch.
            /// </summary>
            public static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle AnonymousTypeArray_to_MidelorStructArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                Array array)
            {
                // The stack buffer has max(rank, 2) entries because a 1-D array still gets two
                // MIDELOR dimensions.
                var midelorArrayDims = GetMidelorArrayDimsFromNetArray(array, stackalloc ulong[Math.Max(array.Rank, 2)]);
                var properties = array.GetType().GetElementType().GetProperties();
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle structArrayHandle;
                using (var fieldNames = factory.CreateFieldNames((ulong)properties.Length))
                {
                    for (int i = 0; i < properties.Length; ++i)
                    {
                        // Every property name must be a valid MIDELOR identifier; the check runs
                        // before the struct array is created, so a bad name throws without
                        // allocating it.
                        if (!MIDELORArray.IsValidIdentifier(properties[i].Name))
                        {
                            throw MIDELORException.FromInvalidMIDELORIdentifierDuringConversion(properties[i].Name);
                        }

                        fieldNames.AddName(properties[i].Name);
                    }

                    // The field-name list is disposed when the block ends, after the struct array
                    // has been created from it.
                    structArrayHandle = factory.CreateStructArray(midelorArrayDims, fieldNames);
                }

                return ConversionHelpers.NetArray_to_MidelorArray(
                        array,
                        structArrayHandle,
                        midelorArrayDims,
                        (arr, anonymousType, index) =>
                        {
                            MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                            if (arr.UnsafeCreateReference(index, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                            {
                                for (int i = 0; i < properties.Length; ++i)
                                {
                                    MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr structRefData;
                                    // The field is looked up by name on the current element; when
                                    // the lookup fails, that field is left unset.
                                    if (refData.UnsafeStructReferenceGetRef(properties[i].Name, false, out structRefData) == DataArrayExceptionType.NO_EXCEPTION)
                                    {
                                        // Property values are converted recursively, so nested
                                        // anonymous objects become nested structs and nested
                                        // arrays become MIDELOR arrays.
                                        var fieldValue = properties[i].GetValue(anonymousType);
                                        var convertedValue = ManagedToMIDELOR(factory, fieldValue);
                                        structRefData.SetArrayValue(convertedValue);
                                        // Only dispose if we created it.
                                        // MIDELORArray is holding on to them in that case
                                        if (!(fieldValue is MIDELORArray))
                                        {
                                            convertedValue.Dispose();
                                        }
                                    }

                                    // Destroyed whether or not the lookup succeeded.
                                    structRefData.Destroy();
                                }
                            }
                        });
            }

            /// <summary>
            /// A single anonymous object is converted as a one-element array, which gives a 1x1
            /// struct with the same fields.
            /// </summary>
            public static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle AnonymousType_to_MidelorStruct(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                object anonymousType)
            {
                // The one-element array has the anonymous type as its element type, so the array
                // converter sees the same properties, and a 1-D array of length 1 maps to the
                // shape 1x1.
                var array = Array.CreateInstance(anonymousType.GetType(), 1);
                array.SetValue(anonymousType, 0);
                return AnonymousTypeArray_to_MidelorStructArray(factory, array);
            }

            /// <summary>
            /// Reads the field names once from the source, then builds each slot of the .NET result
            /// as its own 1x1 MIDELORStruct, shaping the result by the requested rank.
            /// </summary>
            private static unsafe object MidelorStructArray_to_NetStructArray(
                MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, 
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, 
                Type targetType, Type targetElementType)
            {
                // The iterator yields field identifiers in the struct's own order, and exactly
                // numFields steps are taken, so every result element lists its fields in the
                // source order.
                int numFields = arrayHandle.GetStructNumFields();
                string[] fieldNames = new string[numFields];
                // extract field names of the struct array (including anoymous struct) to the structure
                using (MathWorks.MIDELOR.Types.SafeHandles.ForwardIteratorImplHandle iterator = arrayHandle.StructArrayBeginId())
                {
                    for (int i = 0; i < numFields; ++i)
                    {
                        using (var fieldId = iterator.GetFieldID())
                        {
                            fieldNames[i] = fieldId.GetString();
                        }

                        // Advanced after each name so that the next pass reads the next field.
                        iterator.ForwardIteratorPlusPlus();
                    }
                }

                return ConversionHelpers.MidelorArray_to_NetArray(
                        arrayHandle,
                        targetType,
                        targetElementType,
                        (midelorArray, index) =>
                        {
                            // Each element becomes its own 1x1 struct holding copies of the
                            // element's fields, so the MIDELORStruct results do not share storage
                            // with the source array.
                            var elements = new Dictionary<string, object>();
                            // Setup temp struct to store each MIDELOR struct elements
                            MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle structArray;
                            using (var elementFieldNames = factory.CreateFieldNames(fieldNames))
                            {
                                // ScalarDims1x1 together with a dimension count of 2 describes the
                                // 1x1 shape of the temporary struct.
                                structArray = factory.CreateStructArray(MathWorks.MIDELOR.Types.SafeHandles.SafeDataArrayHandle.ScalarDims1x1, 2 /* Number of dimensions*/, elementFieldNames);
                            }
                            // Extract each struct element from struct array and create MIDELORStruct
                            MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                            if (midelorArray.UnsafeCreateReference(index, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                            {     
                                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr elementStructRef;
                                // Element 0 is the only element of the 1x1 temporary struct.
                                if (structArray.UnsafeCreateReference(0 /*1x1 struct array*/, out elementStructRef) == DataArrayExceptionType.NO_EXCEPTION)
                                {
                                    for (int i = 0; i < numFields; ++i)
                                    {
                                        MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr structRefData;
                                        MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle structElementArray;
                                        // A field is filled only when both the destination field
                                        // reference and the read from the source element succeed;
                                        // otherwise it is missing from the elements dictionary.
                                        if (elementStructRef.UnsafeStructReferenceGetRef(fieldNames[i], false, out structRefData) == DataArrayExceptionType.NO_EXCEPTION &&
                                            refData.StructGetFieldCopy(fieldNames[i], out structElementArray) == DataArrayExceptionType.NO_EXCEPTION)
                                        {
                                            structRefData.SetArrayValue(structElementArray);
                                            // The handle read from the source element is stored in
                                            // the temporary struct and also wrapped for the
                                            // dictionary, so a nested scalar struct field becomes
                                            // a MIDELORStruct and a nested scalar object a
                                            // MIDELORObject.
                                            elements.Add(fieldNames[i], MIDELORArrayFactory.Default.WrapArrayImplHandle(midelor, structElementArray));
                                        }

                                        structRefData.Destroy();
                                    }
                                }

                                elementStructRef.Destroy();
                            }

                            refData.Destroy();

                            // The temporary 1x1 struct becomes the handle of the MIDELORStruct
                            // placed in this slot.
                            return new MIDELORStruct(midelor, structArray, elements);
                        });
            }

            /// <summary>
            /// The fields are copied out into wrapped values, but the MIDELORStruct also keeps the
            /// original handle for use when it is passed back to the engine.
            /// </summary>
            internal static object MidelorStruct_to_NetStruct(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // throw error if the MIDELOR struct is not scalar e.g. 1x3
                if (!arrayHandle.IsScalar)
                {
                    throw MIDELORException.FromArrayToScalarCast(targetType);
                }

                // Reference to the only element, from which each field is read by name.
                using (var refData = arrayHandle.CreateReference(0))
                {
                    int numFields = arrayHandle.GetStructNumFields();
                    // extract struct fields of the struct array to the MIDELORStruct
                    using (MathWorks.MIDELOR.Types.SafeHandles.ForwardIteratorImplHandle iterator = arrayHandle.StructArrayBeginId())
                    {
                        Dictionary<string, object> elements = new Dictionary<string, object>();
                        int i = 0;
                        while (i < numFields)
                        {
                            using (var id = iterator.GetFieldID())
                            {
                                string name = id.GetString();
                                // Each field is read by name from the only element and wrapped
                                // through the default factory.
                                var structElementArray = refData.StructGetFieldCopy(name);
                                elements.Add(name, MIDELORArrayFactory.Default.WrapArrayImplHandle(midelor, structElementArray));
                            }
                            ++i;
                            iterator.ForwardIteratorPlusPlus();
                        }

                        // The original arrayHandle, not a rebuilt struct, becomes the handle of
                        // the result.
                        return new MIDELORStruct(midelor, arrayHandle, elements);
                    }
                }
            }

            /// <summary>
            /// Fields come from the first element, every later element is checked against them, and
            /// each field value is converted through the full dispatch into the matching field of
            /// the new struct array.
            /// </summary>
            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetStructArray_to_MidelorStructArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                Array array,
                Type arrayType,
                Type elementType)
            {
                // Empty input gives a null first element, so an empty MIDELORStruct[] also throws
                // the invalid-struct-array error.
                var firstElem = MIDELORArrayFactoryImpl.GetFirstElementInArray(array) as MIDELORStruct;
                // throw error if the first element not MIDELORStruct
                if (firstElem == null)
                    throw MIDELORException.FromInvalidStructArray();

                var fieldNames = firstElem.GetFieldNames().ToArray();
                var midelorArrayDims = GetMidelorArrayDimsFromNetArray(array, stackalloc ulong[Math.Max(array.Rank, 2)]);
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle structArrayHandle;
                using (var midelorFieldNames = factory.CreateFieldNames(fieldNames))
                {
                    structArrayHandle = factory.CreateStructArray(midelorArrayDims, midelorFieldNames);
                }

                return ConversionHelpers.NetArray_to_MidelorArray(
                        array,
                        structArrayHandle,
                        midelorArrayDims,
                        (arr, element, index) =>
                        {
                            // Null elements and elements of another type fail the as-cast and
                            // throw.
                            var convertedStruct = element as MIDELORStruct;
                            // throw error if the managed struct not MIDELORStruct
                            if (convertedStruct == null)
                            {
                                throw MIDELORException.FromInvalidStructArray();
                            }

                            // The union has as many names as the first element only if this
                            // element brings no name the first one lacks; with first element
                            // fields {a, b}, an element with {a, c} gives a union of 3 and throws.
                            var elementFieldNames = convertedStruct.GetFieldNames();
                            // throw error if the field names of netStructArray are different from first element
                            if (elementFieldNames.Union(fieldNames).Count() != fieldNames.Length)
                            {
                                throw MIDELORException.FromInvalidStructArray();
                            }

                            // Reference to the destination element, disposed after all of its
                            // fields are written.
                            using (var refData = arr.CreateReference(index))
                            {
                                for (int i = 0; i < fieldNames.Length; ++i)
                                {
                                    var fieldVal = convertedStruct.GetField(fieldNames[i]);
                                    // Field values are converted recursively, so a field holding a
                                    // MIDELORStruct or MIDELORObject passes on that value's
                                    // handle.
                                    var convertedFieldVal = ManagedToMIDELOR(factory, fieldVal);
                                    MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr fieldRef;
                                    if (refData.UnsafeStructReferenceGetRef(fieldNames[i], false, out fieldRef) == DataArrayExceptionType.NO_EXCEPTION)
                                    {
                                        fieldRef.SetArrayValue(convertedFieldVal);
                                    }

                                    fieldRef.Destroy();
                                    // Only dispose if we created it.
                                    // MIDELORArray is holding on to them in that case
                                    if (!(fieldVal is MIDELORArray))
                                    {
                                        convertedFieldVal.Dispose();
                                    }
                                }
                            }
                        });
            }

            internal static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetStruct_to_MidelorStruct(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, object midelorStruct, Type managedType)
            {
                // Passes on the wrapped handle; no new MIDELOR data is made.
                return (midelorStruct as MIDELORStruct).ArrayImplHandle;
            }
        }

        private static class ObjectConverters
        {
            /// <summary>
            /// All three object kinds (plain, value and handle-reference) share the same
            /// converters. An object array can be requested as MIDELORObject[], object[] or Array.
            /// </summary>
            public static void Register()
            {
                ManagedToMIDELORConverters.Add(typeof(MIDELORObject), NetMidelorObject_to_MidelorMidelorObject);
                ManagedToMIDELORArrayConverters.Add(typeof(MIDELORObject), NetMidelorObjectArray_to_MidelorMidelorObject);
                MIDELORToManagedConverters.Add((ArrayType.OBJECT, typeof(MIDELORObject)), MidelorMidelorObject_to_NetMidelorObject);
                MIDELORToManagedConverters.Add((ArrayType.HANDLE_OBJECT_REF, typeof(MIDELORObject)), MidelorMidelorObject_to_NetMidelorObject);
                MIDELORToManagedConverters.Add((ArrayType.VALUE_OBJECT, typeof(MIDELORObject)), MidelorMidelorObject_to_NetMidelorObject);
                MIDELORToManagedConverters.Add((ArrayType.OBJECT, typeof(Array)), MidelorMidelorObject_to_SystemArray);
                MIDELORToManagedConverters.Add((ArrayType.HANDLE_OBJECT_REF, typeof(Array)), MidelorMidelorObject_to_SystemArray);
                MIDELORToManagedConverters.Add((ArrayType.VALUE_OBJECT, typeof(Array)), MidelorMidelorObject_to_SystemArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.OBJECT, typeof(MIDELORObject)), MidelorMidelorObject_to_NetMidelorObjectArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.HANDLE_OBJECT_REF, typeof(MIDELORObject)), MidelorMidelorObject_to_NetMidelorObjectArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.VALUE_OBJECT, typeof(MIDELORObject)), MidelorMidelorObject_to_NetMidelorObjectArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.OBJECT, typeof(object)), MidelorMidelorObject_to_NetMidelorObjectArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.HANDLE_OBJECT_REF, typeof(object)), MidelorMidelorObject_to_NetMidelorObjectArray);
                MIDELORToManagedArrayConverters.Add((ArrayType.VALUE_OBJECT, typeof(object)), MidelorMidelorObject_to_NetMidelorObjectArray);
            }

            private static object MidelorMidelorObject_to_SystemArray(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // Array requests use MIDELORObject as the element type, so the result's rank
                // follows the MIDELOR array.
                return MidelorMidelorObject_to_NetMidelorObjectArray(midelor, factory, arrayHandle, midelorType, targetType, typeof(MIDELORObject));
            }

            /// <summary>
            /// Each element is re-wrapped as its own 1x1 object array, so every MIDELORObject in the
            /// result owns a separate handle.
            /// </summary>
            private static object MidelorMidelorObject_to_NetMidelorObjectArray(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType, Type targetElementType)
            {
                return ConversionHelpers.MidelorArray_to_NetArray(
                        arrayHandle,
                        targetType,
                        targetElementType,
                        (midelorArray, index) =>
                        {
                            object value = null;

                            using (var refData = midelorArray.CreateReference(index))
                            using (var objectImpl = refData.GetObjectValue())
                            {
                                // The object taken from this element is placed in a new 1x1 object
                                // array, and the new MIDELORObject holds that array.
                                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle scalarObj = factory.CreateScalarObject(objectImpl);
                                value = new MIDELORObject(midelor, scalarObj);
                            }
                            return value;
                        });
            }

            private static object MidelorMidelorObject_to_NetMidelorObject(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // Only a 1x1 object array can become a single MIDELORObject; the incoming handle
                // itself is wrapped.
                if (!arrayHandle.IsScalar)
                {
                    throw MIDELORException.FromArrayToScalarCast(targetType);
                }
                return new MIDELORObject(midelor, arrayHandle);
            }

            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetMidelorObject_to_MidelorMidelorObject(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, object managedObject, Type managedType)
            {
                return (managedObject as MIDELORObject).ArrayImplHandle;
            }
            /// <summary>
            /// Builds one MIDELOR object array from a MIDELORObject[]: the first element's array
            /// type (plain, value or handle reference) fixes the type of the whole array, and every
            /// later element must share it.
            /// </summary>
            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetMidelorObjectArray_to_MidelorMidelorObject(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                Array array,
                Type arrayType,
                Type elementType)
            {
                // 0 dimension array have no way to validate so throw an error
                if (array.Length == 0)
                {
                    throw MIDELORException.FromEmptyMidelorObjectArray();
                }

                MIDELORObject firstElem = MIDELORArrayFactoryImpl.GetFirstElementInArray(array) as MIDELORObject;

                // The type of the first element becomes the type of the whole array.
                var targetType = firstElem.ArrayImplHandle.ArrayType;
                if (targetType == ArrayType.VALUE_OBJECT)
                {
                    // Value objects take a separate path that creates the array already seeded
                    // with the first element's object.
                    return CreateMidelorValueObjectArray(factory, array, firstElem);
                }

                return ConversionHelpers.NetArray_to_MidelorArray(
                        factory,
                        array,
                        targetType,
                        (arrayHandle, value, index) =>
                        {
                            var midelorObj = value as MIDELORObject;
                            // Mixing kinds, such as a handle-reference object after a plain one,
                            // throws an invalid-object-array error.
                            if (midelorObj.ArrayImplHandle.ArrayType != targetType)
                            {
                                throw MIDELORException.FromInvalidMidelorObjectArray();
                            }

                            // Each source is a 1x1 object array, so element 0 is its only object.
                            using (var refData = midelorObj.ArrayImplHandle.CreateReference(0))
                            using (var targetRef = arrayHandle.CreateReference(index))
                            {
                                targetRef.SetObjectValue(refData.GetObjectValue());
                            }
                        });
            }

            /// <summary>
            /// Creates the value-object array already holding the first element's object, then
            /// overwrites every slot, the first included, with the object of the matching source
            /// element.
            /// </summary>
            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle CreateMidelorValueObjectArray(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, Array netArray, MIDELORObject firstElem)
            {
                // The stack buffer has max(rank, 2) entries, as GetMidelorArrayDimsFromNetArray
                // requires.
                var midelorArrayDims = GetMidelorArrayDimsFromNetArray(netArray, stackalloc ulong[Math.Max(netArray.Rank, 2)]);

                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray;
                using (var refData = firstElem.ArrayImplHandle.CreateReference(0))
                {
                    midelorArray = factory.CreateObjectArrayWithObj(midelorArrayDims, refData.GetObjectValue());
                }

                return ConversionHelpers.NetArray_to_MidelorArray(
                    netArray,
                    midelorArray,
                    midelorArrayDims,
                    (arr, obj, index) =>
                            {
                                using (var refData = (obj as MIDELORObject).ArrayImplHandle.CreateReference(0))
                                using (var targetRef = midelorArray.CreateReference(index))
                                {
                                    targetRef.SetObjectValue(refData.GetObjectValue());
                                }
                            });
            }

            internal static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle GeneratedNetClass_to_MidelorMidelorObject(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, object managedObject, Type managedType)
            {
                // Reads the non-public instance field _objrep from the proxy and returns the
                // handle of the MIDELORObject it holds; the proxy type must declare a field with
                // exactly that name.
                return ((MIDELORObject)managedType.GetField("_objrep", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(managedObject)).ArrayImplHandle;
            }

            internal static object MidelorMidelorObject_to_GeneratedNetObjectScalar(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                if (!arrayHandle.IsScalar)
                {
                    throw MIDELORException.FromArrayToScalarCast(targetType);
                }

                // Wraps the 1x1 handle as a MIDELORObject, then turns it into the proxy type
                // through the proxy's conversion operator by way of Cast.
                return Cast(new MIDELORObject(midelor, arrayHandle), targetType);
            }

            /// <summary>
            /// As with MIDELORObject arrays, the first element seeds the engine array, so an empty
            /// input cannot be converted.
            /// </summary>
            internal static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle GeneratedNETClassArray_to_MidelorMidelorObject(
               MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
               Array array,
               Type arrayType,
               Type elementType)
            {
                // 0 dimension array have no way to validate so throw an error
                if (array.Length == 0)
                {
                    throw MIDELORException.FromEmptyMidelorObjectArray();
                }

                // The seed object is read directly from _objrep of the element at subscript all
                // zeros, unlike the per-element path below.
                MIDELORObject firstElem =
                    (MIDELORObject)elementType.GetField("_objrep",
                    BindingFlags.NonPublic | BindingFlags.Instance).GetValue(array.GetValue(new long[array.Rank]));

                var midelorArrayDims = GetMidelorArrayDimsFromNetArray(array, stackalloc ulong[Math.Max(array.Rank, 2)]);

                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray;
                using (var refData = firstElem.ArrayImplHandle.CreateReference(0))
                {
                    // The array is created already holding the seed object, then every slot is
                    // overwritten from the matching element.
                    midelorArray = factory.CreateObjectArrayWithObj(midelorArrayDims, refData.GetObjectValue());
                }

                return ConversionHelpers.NetArray_to_MidelorArray(
                    array,
                    midelorArray,
                    midelorArrayDims,
                    (arr, currentObj, index) =>
                            {
                                // Each element is turned back into a MIDELORObject through its
                                // conversion operator rather than by reading the field, so the
                                // proxy type must define that operator.
                                using (var refData = (Cast(currentObj, typeof(MIDELORObject)) as MIDELORObject).ArrayImplHandle.CreateReference(0))
                                using (var targetRef = midelorArray.CreateReference(index))
                                {
                                    targetRef.SetObjectValue(refData.GetObjectValue());
                                }
                            });
            }

            /// <summary>
            /// Each element is wrapped as a 1x1 MIDELORObject and then converted into the proxy type
            /// through that type's conversion operator.
            /// </summary>
            internal static object MidelorMidelorObject_to_GeneratedNetObjectArray(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType,
                Type targetElementType)
            {
                // Each element's object gets its own 1x1 object array before being cast to the
                // proxy element type; the result's shape follows the requested rank.
                return ConversionHelpers.MidelorArray_to_NetArray(arrayHandle, targetType, targetElementType,
                    (midelorArray, index) =>
                        {
                            object value = null;

                            using (var refData = midelorArray.CreateReference(index))
                            using (var objectImpl = refData.GetObjectValue())
                            {
                                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle scalarObj = factory.CreateScalarObject(objectImpl);
                                value = Cast(new MIDELORObject(midelor, scalarObj), targetElementType);
                            }
                            return value;
                        });
            }

            // Convert an object to the requested .NET type through its conversion operators, bound at runtime.
            private static object Cast(object obj, Type target)
            {
                // Finds the public static CastGeneric by name on each call and closes it over the
                // target type; exceptions raised inside arrive wrapped in
                // TargetInvocationException, as MethodInfo.Invoke reports them.
                return typeof(ObjectConverters).GetMethod("CastGeneric").
                    MakeGenericMethod(target).Invoke(null, new object[] { obj });
            }

            public static TDest CastGeneric<TDest>(dynamic src)
            {
                // The dynamic parameter makes this cast bind at run time against the object's
                // actual type, so user-defined implicit or explicit conversion operators are found
                // even though the static type is object.
                return (TDest)src;
            }
        }

        private static partial class DictionaryConverters
        {
            // supported KeyTypes for Net to MIDELOR conversion
            private static readonly HashSet<Type> SupportedKeys_NetToMidelor = new()
            {
                typeof(string),
                typeof(char),
                typeof(float),
                typeof(double),
                typeof(byte),
                typeof(sbyte),
                typeof(short),
                typeof(ushort),
                typeof(int),
                typeof(uint),
                typeof(long),
                typeof(ulong),
                typeof(bool),
            };

            // supported ValueTypes for Net to MIDELOR conversion
            private static readonly HashSet<Type> SupportedValues_NetToMidelor = new()
            {
                typeof(string),
                typeof(char),
                typeof(float),
                typeof(double),
                typeof(byte),
                typeof(sbyte),
                typeof(short),
                typeof(ushort),
                typeof(int),
                typeof(uint),
                typeof(long),
                typeof(ulong),
                typeof(bool),
                typeof(object),
                typeof(MIDELORStruct),
            };
            /// <summary>
            /// Open generic method, found once and closed over the key and value types for each
            /// conversion.
            /// </summary>
            private static readonly MethodInfo GenericConverterInfo = typeof(DictionaryConverters).GetMethod("NetDictionary_to_MidelorDictionaryGeneric");
            /// <summary>
            /// Field names of the data struct for a dictionary that has entries; the Key/Value
            /// entries and the IsKeyCombined/IsValueCombined flags are written by SetStructEntry
            /// and read back by GetEntries.
            /// </summary>
            private static readonly string[] DictDataFieldNames =
                {
                "Key",
                "Value",
                "IsKeyCombined",
                "IsValueCombined",
                "Version"
                };
            /// <summary>
            /// Field names of the data struct for an empty dictionary.
            /// </summary>
            private static readonly string[] DictDataFieldNamesUnconfigured =
                {
                "Unconfigured",
                "Version"
                };
            /// <summary>
            /// Decides whether a 1x1 value object is a dictionary the requested type can receive:
            /// the target's generic definition must be IDictionary, IDictionary&lt;,&gt;,
            /// IReadOnlyDictionary&lt;,&gt; or Dictionary&lt;,&gt;, and the object's data property
            /// must be a struct laid out as configured or unconfigured. On success the data
            /// reference goes to the caller, who must dispose it; on every other outcome it is
            /// disposed here and set to null.
            /// </summary>
            public static bool CanConvertFromMidelorDict(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle source,
                Type targetType,
                out MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle dictionaryDataRef)
            {
                dictionaryDataRef = null;
                // Anything other than a 1x1 value object is rejected before any call into MIDELOR.
                if (source.ArrayType != ArrayType.VALUE_OBJECT || !source.IsScalar)
                {
                    return false;
                }
                // Comparing generic definitions lets any key and value arguments pass this step;
                // they are checked later against the stored types.
                targetType = targetType.IsGenericType ? targetType.GetGenericTypeDefinition() : targetType;

                if (!(targetType == typeof(IDictionary) ||
                    targetType == typeof(IDictionary<,>) ||
                    targetType == typeof(IReadOnlyDictionary<,>) ||
                    targetType == typeof(Dictionary<,>)))
                {
                    return false;
                }


                // Any failure while reading the property, for example an object with no data
                // property, counts as not a dictionary, so MIDELORToManaged goes on to its
                // invalid-cast error.
                try
                {
                    using (var dictStructRef = source.CreateReference(0))
                    {
                        using (var objectImpl = dictStructRef.GetObjectValue())
                        {
                            dictionaryDataRef = objectImpl.GetPropertyReference("data", false);
                            // Points the reference at the first element of the data value before
                            // its type and fields are inspected.
                            dictionaryDataRef.AddIndex(0);

                            // If the result is struct - it is a (valid) dictionary either unconfigured 
                            // (in which case it'll have the 'Unconfigured' field) or configured (in which case 
                            // it'll have the full list of fields), otherwise the dictionary is invalid. 
                            var isValidDict = dictionaryDataRef.ArrayType == ArrayType.STRUCT &&
                                ((IsUnconfiguredDictionary(dictionaryDataRef) || IsConfiguredDictionary(dictionaryDataRef)));
                            if (!isValidDict)
                            {
                                dictionaryDataRef.Dispose();
                                dictionaryDataRef = null;
                            }
                            return isValidDict;
                        }
                    }
                }
                catch
                {
                    dictionaryDataRef?.Dispose();
                    return false;
                }
            }

            /// <summary>
            /// Rebuilds a .NET Dictionary from the data struct: an unconfigured one gives a new
            /// empty dictionary; otherwise the key and value arrays are read, their .NET types are
            /// chosen, both are converted to .NET arrays, and the pairs are added row by row.
            /// </summary>
            public static object MidelorDict_to_NetDict(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, Type targetType,
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle dataRef)
            {
                dataRef.AddIndex(0);

                if (IsUnconfiguredDictionary(dataRef))
                {
                    // For example an unconfigured dictionary requested as IDictionary<string,
                    // double> becomes an empty Dictionary<string, double>, and requested as the
                    // non-generic IDictionary an empty Dictionary<object, object>.
                    return Activator.CreateInstance(GetDictionaryTypeForUnconfigured(targetType));
                }

                var (keys, keysCombined) = GetEntries(dataRef, "Key", "IsKeyCombined");
                // Keys held in a cell have to be converted to the .NET key type one by one below.
                bool areKeysCell = keys.ArrayType == ArrayType.CELL;

                var (values, valuesCombined) = GetEntries(dataRef, "Value", "IsValueCombined");
                bool areValuesCell = values.ArrayType == ArrayType.CELL;

                // Both handles returned by GetEntries are disposed when this block ends.
                using (keys)
                using (values)
                {
                    var (dictionaryType, keyType, valueType) = GetDictionaryTypeForConfigured(dataRef, targetType, keys, keysCombined, values, valuesCombined);
                    ulong dictLength = keys.NumberOfElements;
                    // Create instance of Dictionary
                    IDictionary convertedDictionary = (IDictionary)Activator.CreateInstance(dictionaryType, (int)dictLength);
                    // No data yet, return empty dictionary.
                    if (dictLength == 0)
                    {
                        return convertedDictionary;
                    }

                    // MIDELOR Convert Keys/Values into vector. Even if it is not conform to keys and values dimension (Row, Col).
                    // Convert MIDELOR Arrays to Net Array
                    Array convertedKeys = (Array)MIDELORToManaged(midelor, factory, keys, typeof(Array));
                    Array convertedValues = (Array)MIDELORToManaged(midelor, factory, values, typeof(Array));

                    // Convert MIDELOR arrays to Dictionary
                    for (int i = 0; i < convertedKeys.Length; i++)
                    {
                        var key = convertedKeys.GetValue(i, 0);
                        // Keys that were not stored combined, or that sit in a cell, are changed
                        // to the key type with Convert.ChangeType; a combined typed array already
                        // has that type.
                        if (!keysCombined || areKeysCell)
                        {
                            key = Convert.ChangeType(key, keyType);
                        }
                        var value = convertedValues.GetValue(i, 0);
                        if (!valuesCombined || areValuesCell)
                        {
                            value = Convert.ChangeType(value, valueType);
                        }
                        // IDictionary.Add throws if a key repeats.
                        convertedDictionary.Add(key, value);
                    }

                    return convertedDictionary;
                }
            }

            /// <summary>
            /// Reads one entry array and its companion flag from the data struct. The flag counts
            /// as true only when its field is logical and its first byte is nonzero; any other type
            /// gives false. The returned entries handle belongs to the caller.
            /// </summary>
            private static (MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle, bool) GetEntries(
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle dataRef,
                string entriesField,
                string combinedField)
            {
                using (var entriesRef = dataRef.StructReferenceGetRef(entriesField, false))
                using (var combinedRef = dataRef.StructReferenceGetRef(combinedField, false))
                {
                    var entries = entriesRef.GetArrayValue();

                    // Parse keysCombined and valuesCombined as a boolean variable
                    bool isCombined = combinedRef.ArrayType == ArrayType.LOGICAL;
                    if (isCombined)
                    {
                        using (var isCombinedBeginIter = combinedRef.ArrayBegin())
                        {
                            isCombined = Marshal.ReadByte(isCombinedBeginIter.GetPodValue()) != 0;
                        }
                    }
                    return (entries, isCombined);
                }
            }

            /// <summary>
            /// Uses the requested generic type's arguments to build Dictionary&lt;TKey, TValue&gt;,
            /// or Dictionary&lt;object, object&gt; for the non-generic IDictionary.
            /// </summary>
            private static Type GetDictionaryTypeForUnconfigured(Type targetType)
            {
                if (targetType.IsGenericType)
                {
                    var generics = targetType.GetGenericArguments(); // [tkey, tvalue] 
                    return typeof(Dictionary<,>).MakeGenericType(generics); // Dictionary<tkey, tvalue>
                }
                else
                {
                    return typeof(Dictionary<object, object>);
                }
            }

            /// <summary>
            /// Decides the .NET key and value types: from the KeyType and ValueType strings when
            /// both are present and known, otherwise from the entries. Both must be supported, and
            /// for a generic target they must equal the requested type arguments unless there are
            /// no keys. For example stored types string and double give Dictionary&lt;string,
            /// double&gt;, and asking for Dictionary&lt;string, int&gt; then throws an
            /// incorrect-type error for the values.
            /// </summary>
            private static (Type, Type, Type) GetDictionaryTypeForConfigured(
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle dataRef, Type targetType,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle keys,
                bool keysCombined,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle values,
                bool valuesCombined)
            {

                ArrayType keyType, valueType;
                if (!TryGetDictionaryTypeFromProp(dataRef, out keyType, out valueType))
                {
                    keyType = GetArrayTypeFromEntries(keys, keysCombined);
                    valueType = GetArrayTypeFromEntries(values, valuesCombined);
                }

                if (!IsSupportedKey_MidelorToNet(keyType))
                {
                    throw MIDELORException.FromUnsupportedDictionaryKeys_MidelorToNet(keyType);
                }

                if (!IsSupportedValue_MidelorToNet(valueType)
                )
                {
                    throw MIDELORException.FromUnsupportedDictionaryValues_MidelorToNet(valueType);
                }

                // For example a CELL value type maps to object and STRUCT to MIDELORStruct.
                var netKeyType = GetNetTypeFromArrayType(keyType);
                var netValueType = GetNetTypeFromArrayType(valueType);

                if (targetType.IsGenericType)
                {
                    var generics = targetType.GetGenericArguments(); // [tkey, tvalue] 
                    var outputKeyType = generics[0];
                    var outputValueType = generics[1];
                    if (keys.IsEmpty)
                    {
                        // Empty dictionary, we dont have to cast
                        netKeyType = outputKeyType;
                        netValueType = outputValueType;
                    }
                    else
                    {
                        if (netKeyType != outputKeyType)
                        {
                            throw MIDELORException.FromIncorrectDictionaryType_MidelorToNet(keyType, outputKeyType);
                        }

                        if (netValueType != outputValueType)
                        {
                            throw MIDELORException.FromIncorrectDictionaryType_MidelorToNet(valueType, outputValueType);
                        }
                    }
                }


                // A non-generic target always receives a Dictionary of the mapped types.
                return (typeof(Dictionary<,>).MakeGenericType(new Type[] { netKeyType, netValueType }), netKeyType, netValueType);
            }

            /// <summary>
            /// Works out the element type when no type strings are stored: combined entries report
            /// the array's own type, separate entries report the type of the first cell's content,
            /// and an empty separate set reports CELL.
            /// </summary>
            private static ArrayType GetArrayTypeFromEntries(MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle entries, bool isCombined)
            {
                if (isCombined)
                {
                    return entries.ArrayType;
                }
                // Want to return cellarray for MIDELOR string objects.
                else if (entries.NumberOfElements > 0)
                {
                    using (var refData = entries.CreateReference(0))
                    using (var value = refData.GetArrayValue())
                    {
                        return value.ArrayType;
                    }
                }
                // An empty separate set has no element to inspect, so CELL is reported.
                return ArrayType.CELL;
            }

            /// <summary>
            /// True only when Version exists and is uint64, Unconfigured exists and is logical, and
            /// its first element is nonzero, so an Unconfigured flag set to false reads as not
            /// unconfigured. Each reference is destroyed on every path before returning.
            /// </summary>
            private static bool IsUnconfiguredDictionary(MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle dataRef)
            {
                // This corresponds to MIDELOR code for dictionary :
                // if ~isfield(dictStruct, "Version") || ~isnumeric(sData.Version) || sData.Version ~= uint64(1)
                //     error(message("MIDELOR:Python:IncorrectVersion"));
                // end
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                if (dataRef.UnsafeStructReferenceGetRef("Version", false, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                {
                    if (refData.GetArrayType(out ArrayType type) == DataArrayExceptionType.NO_EXCEPTION)
                    {
                        // Version data is uint64
                        if (type == ArrayType.UINT64)
                        {
                            MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refUnconfigured;
                            // Check if Unconfigured is present
                            if (dataRef.UnsafeStructReferenceGetRef("Unconfigured", false, out refUnconfigured) == DataArrayExceptionType.NO_EXCEPTION)
                            {
                                // This corresponds to MIDELOR code for dictionarty :
                                // if ~isfield(dictData, "Unconfigured") || (~isscalar(dictData.Unconfigured) && ~islogical(dictData.Unconfigured))
                                //     error(message("MIDELOR:Python:InvalidDict", "data.Unconfigured is invalid."));
                                // end
                                if (refUnconfigured.GetArrayType(out type) == DataArrayExceptionType.NO_EXCEPTION &&
                                    type == ArrayType.LOGICAL)
                                {
                                    // A null pointer from the first-element read counts as false.
                                    IntPtr unconfiguredValue = refUnconfigured.GetFirstElementPodValue(false);
                                    bool isUnconfigured = unconfiguredValue != IntPtr.Zero &&
                                           Marshal.ReadByte(unconfiguredValue) != 0;
                                    // Both references are destroyed before returning on this path;
                                    // the fall-through path destroys refUnconfigured and refData
                                    // below.
                                    refUnconfigured.Destroy();
                                    refData.Destroy();
                                    return isUnconfigured;
                                }
                            }

                            refUnconfigured.Destroy();
                        }
                    }
                }

                // We destroy other references since were done with that data we would have to
                // look them up again
                refData.Destroy();

                return false;
            }

            /// <summary>
            /// True when Version exists as uint64 and both the Key and Value fields exist; the
            /// contents of Key and Value are read later by GetEntries. Every reference is destroyed
            /// on every path.
            /// </summary>
            private static bool IsConfiguredDictionary(MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle dataRef)
            {
                // This corresponds to MIDELOR code for dictionary :
                // if ~isfield(dictStruct, "Version") || ~isnumeric(sData.Version) || sData.Version ~= uint64(1)
                //     error(message("MIDELOR:Python:IncorrectVersion"));
                // end
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refData;
                if (dataRef.UnsafeStructReferenceGetRef("Version", false, out refData) == DataArrayExceptionType.NO_EXCEPTION)
                {
                    if (refData.GetArrayType(out ArrayType type) == DataArrayExceptionType.NO_EXCEPTION)
                    {
                        // Version data is uint64
                        if (type == ArrayType.UINT64)
                        {
                            MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refKey;
                            // Check if Key is present
                            if (dataRef.UnsafeStructReferenceGetRef("Key", false, out refKey) == DataArrayExceptionType.NO_EXCEPTION)
                            {
                                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplPtr refValue;
                                // Check if Value is present
                                if (dataRef.UnsafeStructReferenceGetRef("Value", false, out refValue) == DataArrayExceptionType.NO_EXCEPTION)
                                {
                                    refValue.Destroy();
                                    refKey.Destroy();
                                    refData.Destroy();
                                    return true;
                                }

                                refValue.Destroy();
                            }

                            refKey.Destroy();
                        }
                    }
                }

                // We destroy other references since were done with that data we would have to
                // look them up again
                refData.Destroy();

                return false;
            }

            /// <summary>
            /// Reads the optional KeyType and ValueType string fields. A missing field or a failed
            /// read sets both results to UNKNOWN, as does a null string for either one, and the
            /// method reports success only when neither is UNKNOWN.
            /// </summary>
            private static bool TryGetDictionaryTypeFromProp(MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle dataRef, out ArrayType keyType, out ArrayType valueType)
            {
                try
                {
                    string keyTypeString, valueTypeString;
                    using (MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle keyTypeRef = dataRef.StructReferenceGetRef("KeyType", false))
                    using (MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle valueTypeRef = dataRef.StructReferenceGetRef("ValueType", false))
                    {
                        keyTypeString = keyTypeRef.GetStringValue();
                        valueTypeString = valueTypeRef.GetStringValue();
                    }

                    keyType = GetArrayTypeFromMidelorString(keyTypeString);
                    valueType = GetArrayTypeFromMidelorString(valueTypeString);
                }
                catch
                {
                    keyType = ArrayType.UNKNOWN;
                    valueType = ArrayType.UNKNOWN;
                }

                return keyType != ArrayType.UNKNOWN && valueType != ArrayType.UNKNOWN;
            }

            /// <summary>
            /// Maps a MIDELOR array type to the .NET type used for dictionary keys or values;
            /// unlisted types give null.
            /// </summary>
            private static Type GetNetTypeFromArrayType(ArrayType type)
            {
                switch (type)
                {
                    // Actual values can be System.Object
                    case ArrayType.CELL:
                        return typeof(object);

                    //string
                    case ArrayType.CHAR:
                    case ArrayType.MIDELOR_STRING:
                        return typeof(string);

                    // Numeric Types
                    case ArrayType.COMPLEX_DOUBLE:
                        return typeof(Complex);

                    case ArrayType.DOUBLE:
                        return typeof(double);

                    case ArrayType.SINGLE:
                        return typeof(float);

                    case ArrayType.LOGICAL:
                        return typeof(bool);

                    case ArrayType.INT8:
                        return typeof(sbyte);

                    case ArrayType.INT16:
                        return typeof(short);

                    case ArrayType.INT32:
                        return typeof(int);

                    case ArrayType.INT64:
                        return typeof(long);

                    case ArrayType.UINT8:
                        return typeof(byte);

                    case ArrayType.UINT16:
                        return typeof(ushort);

                    case ArrayType.UINT32:
                        return typeof(uint);

                    case ArrayType.UINT64:
                        return typeof(ulong);

                    case ArrayType.OBJECT:
                    case ArrayType.VALUE_OBJECT:
                    case ArrayType.HANDLE_OBJECT_REF:
                    // Enumerations share MIDELORObject as their .NET type here.
                    case ArrayType.ENUM:
                        return typeof(MIDELORObject);

                    case ArrayType.STRUCT:
                        return typeof(MIDELORStruct);

                    default:
                        return null;
                }
            }

            private static ArrayType GetArrayTypeFromMidelorString(String midelorString)
            {
                // Maps the class names stored in KeyType and ValueType to MIDELOR array types; for
                // example "uint16" gives UINT16 and "string" gives MIDELOR_STRING.
                switch (midelorString)
                {
                    case null:
                        return ArrayType.UNKNOWN;

                    case "logical":
                        return ArrayType.LOGICAL;

                    case "int8":
                        return ArrayType.INT8;

                    case "uint8":
                        return ArrayType.UINT8;

                    case "int16":
                        return ArrayType.INT16;

                    case "uint16":
                        return ArrayType.UINT16;

                    case "int32":
                        return ArrayType.INT32;

                    case "uint32":
                        return ArrayType.UINT32;

                    case "int64":
                        return ArrayType.INT64;

                    case "uint64":
                        return ArrayType.UINT64;

                    case "single":
                        return ArrayType.SINGLE;

                    case "double":
                        return ArrayType.DOUBLE;

                    case "string":
                        return ArrayType.MIDELOR_STRING;

                    case "struct":
                        return ArrayType.STRUCT;

                    case "cell":
                        return ArrayType.CELL;

                    // It is MIDELORObject type because we do not know MIDELORObject type at this stage
                    // It will be discovered whilst converting
                    default:
                        return ArrayType.OBJECT;
                }
            }

            /// <summary>
            /// Accepted keys are MIDELOR strings, logicals and the real numeric types; char, cell,
            /// struct, object and complex keys are refused, so GetDictionaryTypeForConfigured
            /// throws for them.
            /// </summary>
            private static bool IsSupportedKey_MidelorToNet(ArrayType keyType)
            {
                switch (keyType)
                {
                         case ArrayType.MIDELOR_STRING:

                            // Numeric Types. Logical is supported as well
                         case ArrayType.LOGICAL:
                        case ArrayType.DOUBLE:
                         case ArrayType.SINGLE:
                         case ArrayType.INT8:
                         case ArrayType.UINT8:
                         case ArrayType.INT16:
                         case ArrayType.UINT16:
                         case ArrayType.INT32:
                         case ArrayType.UINT32:
                         case ArrayType.INT64:
                         case ArrayType.UINT64:
                            return true;
                        default:
                            return false;
                }
            }

            /// <summary>
            /// Values also accept cells, structs and objects, which come back as object,
            /// MIDELORStruct and MIDELORObject respectively.
            /// </summary>
            private static bool IsSupportedValue_MidelorToNet(ArrayType valueType)
            {
                // Char and complex values are not listed and are refused.
                switch (valueType)
                {
                    // string
                    case ArrayType.MIDELOR_STRING:

                    // cell array
                    case ArrayType.CELL:
                    case ArrayType.DOUBLE:
                    case ArrayType.SINGLE:
                    case ArrayType.INT8:
                    case ArrayType.UINT8:
                    case ArrayType.INT16:
                    case ArrayType.UINT16:
                    case ArrayType.INT32:
                    case ArrayType.UINT32:
                    case ArrayType.INT64:
                    case ArrayType.UINT64:
                    case ArrayType.LOGICAL:
                        return true;
                    // struct
                    case ArrayType.STRUCT:
                    // MIDELOR OBJECT
                    case ArrayType.OBJECT:
                    case ArrayType.VALUE_OBJECT:
                    case ArrayType.HANDLE_OBJECT_REF:
                        return true;
                    default:
                        return false;
                }
            }

            public static bool ImplementsIDictionary(Type managedType)
            {
                
                // True when any implemented interface is a closed IDictionary<,>, whatever its
                // type arguments.
                return (managedType.GetInterfaces().Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IDictionary<,>)).Any());
            }

            /// <summary>
            /// Finds the single IDictionary&lt;,&gt; implemented by the runtime type, checks its
            /// key and value types against the supported sets, and runs the generic converter for
            /// those types through reflection.
            /// </summary>
            public static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetDictionary_to_MidelorDictionary(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                object managedObject,
                Type managedType)
            {
                var dictImplList = managedType.GetInterfaces().Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IDictionary<,>));

                // A type implementing IDictionary<,> for two different type pairs is ambiguous and
                // is refused.
                if (dictImplList.Count() > 1)
                {
                    throw MIDELORException.FromDictionaryImplementedMultipleTimes(managedType);
                }

                // ImplementsIDictionary has already found at least one match, so First has an
                // element to return.
                var dictionaryInterface = dictImplList.First();
                var genericArguments = dictionaryInterface.GetGenericArguments();

                var keyType = genericArguments[0];
                var valueType = genericArguments[1];

                if (!IsSupportedKey_NetToMidelor(keyType))
                {
                    throw MIDELORException.FromUnsupportedDictionaryKeys_NetToMidelor(keyType);
                }
                if (!IsSupportedValue_NetToMidelor(valueType))
                {
                    throw MIDELORException.FromUnsupportedDictionaryValues_NetToMidelor(valueType);
                }

                // Make Generic Methods for key and value
                MethodInfo generic = GenericConverterInfo.MakeGenericMethod(keyType, valueType);
                // Generic method will create the same as the outer type (which is ArrayImplHandle)
                // Cast won't make a fail because the right arguments are being passed in.
                try
                {
                    return (ArrayImplHandle)generic.Invoke(null, new object[] { factory, managedObject });
                }
                catch (TargetInvocationException ex)
                {
                    // If the dictionary conversion fails we would like to get the correct exception. Which is the case
                    // for now
                    throw new InvalidCastException(ex.InnerException.Message, ex.InnerException);
                }
            }

            private static bool IsSupportedKey_NetToMidelor(Type keyType)
            {
                // Exact membership, so a key type such as decimal or int? is refused.
                return SupportedKeys_NetToMidelor.Contains(keyType);
            }

            private static bool IsSupportedValue_NetToMidelor(Type valueType)
            {
                // Exact membership here too; object and MIDELORStruct are accepted as value types
                // in addition to the key types.
                return SupportedValues_NetToMidelor.Contains(valueType);
            }


            /// <summary>
            /// Creates a 1x1 MIDELOR object of class dictionary and stores a data struct in its
            /// data property; the struct's layout depends on whether the .NET dictionary has
            /// entries.
            /// </summary>
            public static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetDictionary_to_MidelorDictionaryGeneric<TKey, TValue>(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                                                                                                                                     IDictionary<TKey, TValue> managedObject)
            {
                // Create 1x1 MIDELOR object array with class name dictionary
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorDict = factory.CreateObjectArrayWithClassName(new ulong[] { 1, 1 }, "dictionary");

                // An empty C# dictionary becomes an unconfigured dictionary.
                // In Midelor, this conversion corresponds to : 
                // if isempty(managedObject)
                //     args = { "Unconfigured", true, ...
                //                "Version", uint64(1)}; 
                // else
                //     args = { "Key", managedObject.Keys, ...
                //                "Value", managedObject.Values, ...
                //                "IsKeyCombined", iskeysCombined, ...
                //               "IsValueCombined", valuesCombined, ...
                //                "Version", uint64(1)};
                // end
                using (MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle dictStruct = managedObject.Count == 0 ? CreateUnconfiguredStruct(factory) : CreateConfiguredStruct(factory, managedObject))
                using (var refData = midelorDict.CreateReference(0))
                using (var objectImpl = refData.GetObjectValue())
                using (var data = objectImpl.GetPropertyReference("data", true))
                {
                    // The struct is written into data before the using statements dispose the
                    // local struct handle and the references.
                    data.SetArrayValue(dictStruct);
                }

                // The caller owns the returned handle.
                return midelorDict;
            }

            /// <summary>
            /// Builds the 1x1 struct for an empty dictionary, with Unconfigured set to true and
            /// Version set to uint64 1.
            /// </summary>
            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle CreateUnconfiguredStruct(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory)
            {
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle dictStruct;
                using (var fieldNames = factory.CreateFieldNames(DictDataFieldNamesUnconfigured))
                {
                    dictStruct = factory.CreateStructArray(stackalloc ulong[] { 1, 1 }, fieldNames);
                }

                using (var structArrayRef = dictStruct.CreateReference(0))
                {
                    SetStructUnconfigured(factory, structArrayRef);
                    SetStructVersion(factory, structArrayRef);
                }

                return dictStruct;
            }

            /// <summary>
            /// Keys and values are written combined into one typed array when their type allows it,
            /// and as a cell array otherwise.
            /// </summary>
            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle CreateConfiguredStruct<TKey, TValue>(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, IDictionary<TKey, TValue> dictionary)
            {
                // Combinable types go into one typed column array; any other type goes into a cell
                // column.
                bool keysCombined = CanBeCombined(typeof(TKey));
                bool valuesCombined = CanBeCombined(typeof(TValue));
                var (keys, values) = GetKeysAndValues(dictionary, keysCombined, valuesCombined);

                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle dictStruct;
                // Five fields, from DictDataFieldNames.
                using (var fieldNames = factory.CreateFieldNames(DictDataFieldNames))
                {
                    dictStruct = factory.CreateStructArray(stackalloc ulong[] { 1, 1 }, fieldNames);
                }

                using (var structArrayRef = dictStruct.CreateReference(0))
                {
                    // Key entries, then value entries, each with its own combined flag.
                    SetStructEntry(factory, structArrayRef, keys, keysCombined, "Key", "IsKeyCombined");
                    SetStructEntry(factory, structArrayRef, values, valuesCombined, "Value", "IsValueCombined");
                    SetStructVersion(factory, structArrayRef);
                }

                return dictStruct;
            }

            /// <summary>
            /// true converts through the bool scalar entry into a 1x1 logical, the type
            /// IsUnconfiguredDictionary looks for.
            /// </summary>
            private static void SetStructUnconfigured(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle structArrayRef)
            {
                using (var structFieldRef = structArrayRef.StructReferenceGetRef("Unconfigured", false))
                using (var refData = ManagedToMIDELOR(factory, true))
                {
                    structFieldRef.SetArrayValue(refData);
                }
            }

            /// <summary>
            /// Converts the entries array through the full dispatch, so a string[,] becomes a
            /// string array, a numeric T[,] a numeric array and an object[,] a cell array, and then
            /// stores isCombined as a 1x1 logical.
            /// </summary>
            private static void SetStructEntry(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle structArrayRef,
                Array entries,
                bool isCombined,
                string entriesFieldName, string isCombinedFieldName)
            {

                // Copy Key/Value entry
                using (var structFieldRef = structArrayRef.StructReferenceGetRef(entriesFieldName, false))
                using (var refData = ManagedToMIDELOR(factory, entries))
                {
                    structFieldRef.SetArrayValue(refData);
                }

                // Copy IsCombined results
                using (var structFieldRef = structArrayRef.StructReferenceGetRef(isCombinedFieldName, false))
                using (var refData = ManagedToMIDELOR(factory, isCombined))
                {
                    structFieldRef.SetArrayValue(refData);
                }
            }

            /// <summary>
            /// The ulong literal converts to a 1x1 uint64, the type both dictionary checks require
            /// of Version.
            /// </summary>
            private static void SetStructVersion(MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ReferenceImplHandle structArrayRef)
            {
                // Version Number
                using (var structFieldRef = structArrayRef.StructReferenceGetRef("Version", false))
                using (var refData = ManagedToMIDELOR(factory, (ulong)1))
                {
                    structFieldRef.SetArrayValue(refData);
                }
            }

            /// <summary>
            /// Char is not listed, so char keys and values always take the cell path, where each is
            /// written as a one-character string; object counts as combinable, though an object[,]
            /// still converts to a cell array.
            /// </summary>
            private static bool CanBeCombined(Type entryType)
            {
                // Only basic data types are supported - strings are outputed as object (CELL/MIDELORString array)
                return (entryType == typeof(object) ||
                        entryType == typeof(string) ||
                        entryType == typeof(float) ||
                        entryType == typeof(double) ||
                        entryType == typeof(long) ||
                        entryType == typeof(ulong) ||
                        entryType == typeof(int) ||
                        entryType == typeof(uint) ||
                        entryType == typeof(short) ||
                        entryType == typeof(ushort) ||
                        entryType == typeof(sbyte) ||
                        entryType == typeof(byte) ||
                        entryType == typeof(bool));
            }

            /// <summary>
            /// Both arrays are N by 1, N being the entry count, and are filled in the dictionary's
            /// enumeration order, so key i and value i stay paired. Combined entries use a typed
            /// array of the key or value type; the others use object.
            /// </summary>
            private static (Array, Array) GetKeysAndValues<TKey, TValue>(IDictionary<TKey, TValue> dictionary, bool keysCombined, bool valuesCombined)
            {
                Array keysOut;
                if (keysCombined)
                {
                    if (typeof(TKey) == typeof(char))
                    {
                        keysOut = new string[dictionary.Count, 1];
                    }
                    else
                    {
                        keysOut = new TKey[dictionary.Count, 1];
                    }
                }
                else
                {
                    // output a cell array
                    keysOut = new object[dictionary.Count, 1];
                }

                Array valuesOut;
                if (valuesCombined)
                {
                    if (typeof(TValue) == typeof(char))
                    {
                        valuesOut = new string[dictionary.Count, 1];
                    }
                    else
                    {
                        valuesOut = new TValue[dictionary.Count, 1];
                    }
                }
                else
                {
                    valuesOut = new object[dictionary.Count, 1];
                }
                // Populate the Keys and Values

                int index = 0;
                foreach (KeyValuePair<TKey, TValue> result in dictionary)
                {
                    TKey key = result.Key;
                    if (typeof(TKey) == typeof(char))
                    {
                        keysOut.SetValue(key.ToString(), index, 0);
                    }
                    else
                    {
                        // Boxed into the output array; an object[,] accepts any key type.
                        keysOut.SetValue(key, index, 0);
                    }
                    TValue value = result.Value;
                    // char values are stored as strings, null structs as empty structs.
                    // any number types are copied with it's own types.
                    if (typeof(TValue) == typeof(char))
                    {
                        valuesOut.SetValue(value.ToString(), index, 0);
                    }
                    else if ((typeof(TValue) == typeof(MIDELORStruct)) && (value == null))
                    {
                        // A null MIDELORStruct value is replaced with an empty struct, because the
                        // struct array writer cannot take a null element.
                        valuesOut.SetValue(new MIDELORStruct(new ValueTuple<string, object>[0]), index, 0);
                    }
                    else
                    {
                        valuesOut.SetValue(value, index, 0);
                    }

                    index++;
                }

                return (keysOut, valuesOut);
            }
        }

        internal static partial class MIDELOREnumConverters
        {
            /// <summary>
            /// Builds a MIDELOR enumeration array shaped like the .NET array; its member names are
            /// the ToString of each element taken with the first dimension varying fastest, and its
            /// class name is the element type's full name.
            /// </summary>
            internal static ArrayImplHandle NetEnumArray_to_MidelorEnumArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, 
                Array array, 
                Type arrayType, 
                Type elementType)
            {
                var midelorArrayDims = GetMidelorArrayDimsFromNetArray(array, stackalloc ulong[Math.Max(array.Rank, 2)]);
                int numberOfElements = array.Length;
                // Sized for one name per element; using var disposes the list when the method
                // returns, after the array has been created from it.
                using var fieldNames = factory.CreateFieldNames((ulong)numberOfElements);
                if (numberOfElements != 0)
                {
                    // Up to rank 3 the index walks the .NET dimensions and GetArrayValueOptimized
                    // reads each element; higher ranks walk an int[] over the MIDELOR dimensions,
                    // which for those ranks equal the .NET lengths.
                    if (array.Rank <= 3)
                    {
                        Span<int> index = stackalloc int[array.Rank];
                        index.Clear();
                        // The index walks the .NET dimensions, which a 1-D array has one of
                        // where the engine has two.
                        var netArrayDims = GetNetArrayDimensionsOptimized(array, stackalloc int[array.Rank]);
                        do
                        {
                            // An enum's ToString gives its member name, so an element Red gives
                            // "Red".
                            fieldNames.AddName(GetArrayValueOptimized(array, index).ToString());
                        } while (IncrementIndex(index, netArrayDims));
                    }
                    else
                    {
                        var index = new int[midelorArrayDims.Length]; // all 0
                        do
                        {
                            fieldNames.AddName(array.GetValue(index).ToString());
                        } while (IncrementIndex(index, midelorArrayDims));
                    }
                }

                // For an empty array no names are added and the empty shape is passed as it is.
                return factory.CreateEnumArrayWithEnums(midelorArrayDims, elementType.FullName, fieldNames);
            }

            /// <summary>
            /// A scalar enum becomes a 1x1 enum array of the given class holding the value's member
            /// name.
            /// </summary>
            internal static ArrayImplHandle NetEnum_to_MidelorEnum(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                object managedObject,
                Type managedType,
                string className)
            {
                // The list with the single member name is disposed once the 1x1 array has been
                // created.
                using (var memberNames = factory.CreateFieldNames(new[] { managedObject.ToString() }))
                {
                    return factory.CreateEnumArrayWithEnums(stackalloc ulong[] { 1, 1 }, className, memberNames);
                }
            }

            /// <summary>
            /// Reads the member name from a 1x1 enumeration and parses it into the .NET enum; a
            /// name the enum cannot parse becomes an enumeration-not-in-enum error.
            /// </summary>
            internal static object MidelorEnum_to_NetEnum(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // throw error if the MIDELOR enum is not scalar e.g. 1x3
                if (!arrayHandle.IsScalar)
                {
                    throw MIDELORException.FromArrayToScalarCast(targetType);
                }

                using (var refData = arrayHandle.CreateReference(0))
                {
                    var memberName = refData.EnumGetValue();
                    try
                    {
                        // No ignoreCase argument is passed, so Enum.Parse matches names
                        // case-sensitively.
                        return Enum.Parse(targetType, memberName);
                    }
                    catch (ArgumentException)
                    {
                        throw MIDELORException.FromEnumerationNotInEnum(memberName, targetType.Name);
                    }
                }
            }

            internal static object MidelorEnumArray_to_NetEnumArray(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType, Type targetElementType)
            {
                // Each slot of the result, shaped by the requested rank, receives the member
                // parsed from the element at the matching subscript.
                return ConversionHelpers.MidelorArray_to_NetArray(
                    arrayHandle,
                    targetType,
                    targetElementType,
                    (midelorArray, index) =>
                    {
                        // arrayHandle is the array being walked, so this reference is to the
                        // element at the current subscript.
                        using (var refData = arrayHandle.CreateReference(index))
                        {
                            var memberName = refData.EnumArrayGetValue();
                            try
                            {
                                return Enum.Parse(targetElementType, memberName);
                                
                            }
                            catch (ArgumentException)
                            {
                                throw MIDELORException.FromEnumerationNotInEnum(memberName, targetElementType.Name);
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// The mapping table links each of 13 .NET element types to one MIDELOR array type and
        /// drives every numeric registration below; no two .NET types share a MIDELOR type, so
        /// looking it up in reverse is unambiguous.
        /// </summary>
        private static class NumericConverters
        {
            // Record all type mappings for nummeric data types between managed objects and MIDELOR arrays 
            private static readonly Dictionary<Type, ArrayType> _numericScalarTypeMapping = new Dictionary<Type, ArrayType>();
            /// <summary>
            /// Decides below whether array dimensions are built on the stack or in a pooled buffer.
            /// </summary>
            private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            /// <summary>
            /// For every mapped type, registers the scalar and array conversions into MIDELOR, and
            /// MIDELOR to T, T[], T?, System.Array and N-D arrays of T; then adds widening entries
            /// from smaller MIDELOR types to larger .NET types and to Complex, and the
            /// double-to-Complex array entries.
            /// </summary>
            public static void Register()
            {
                // double
                _numericScalarTypeMapping.Add(typeof(double), ArrayType.DOUBLE);

                // float
                _numericScalarTypeMapping.Add(typeof(float), ArrayType.SINGLE);

                // System Integers
                _numericScalarTypeMapping.Add(typeof(long), ArrayType.INT64);
                _numericScalarTypeMapping.Add(typeof(ulong), ArrayType.UINT64);
                _numericScalarTypeMapping.Add(typeof(int), ArrayType.INT32);
                _numericScalarTypeMapping.Add(typeof(uint), ArrayType.UINT32);
                _numericScalarTypeMapping.Add(typeof(short), ArrayType.INT16);
                _numericScalarTypeMapping.Add(typeof(ushort), ArrayType.UINT16);
                _numericScalarTypeMapping.Add(typeof(sbyte), ArrayType.INT8);
                _numericScalarTypeMapping.Add(typeof(byte), ArrayType.UINT8);

                // complex
                _numericScalarTypeMapping.Add(typeof(Complex), ArrayType.COMPLEX_DOUBLE);

                // logical
                _numericScalarTypeMapping.Add(typeof(bool), ArrayType.LOGICAL);

                // char
                _numericScalarTypeMapping.Add(typeof(char), ArrayType.CHAR);

                // Each pass adds seven entries; a key already present would make Add throw during
                // type initialization.
                foreach (var mapping in _numericScalarTypeMapping)
                {
                    var netType = mapping.Key;
                    var netOutputVectorType = mapping.Key.MakeArrayType();
                    var midelorType = mapping.Value;

                    // Register Scalar
                    ManagedToMIDELORConverters.Add(netType, ScalarNumeric_to_MidelorNumeric);
                    // (MIDELOR type, T[]) is an exact entry, so a 1-D request is served by the
                    // vector copy before the N-D element table is searched.
                    MIDELORToManagedConverters.Add((midelorType, netOutputVectorType), MidelorNumeric_to_VectorNumeric);

                    // Register N-Dimen
                    ManagedToMIDELORArrayConverters.Add(netType, NDNumeric_to_MidelorNumeric);

                    // Register Scalars
                    MIDELORToManagedConverters.Add((midelorType, netType), MidelorNumeric_to_ScalarNumeric);

                    // Default treat as an numeric arrays (including Vector)
                    MIDELORToManagedConverters.Add((midelorType, typeof(System.Array)), MidelorNumeric_to_NDNumeric);

                    // Register N-Dims
                    MIDELORToManagedArrayConverters.Add((midelorType, netType), MidelorNumeric_to_NDNumeric);

                    // Nullable types. Convert empty array to null
                    MIDELORToManagedConverters.Add((midelorType, typeof(System.Nullable<>).MakeGenericType(netType)), (MidelorNumeric_to_NullableNumeric));
                }

                {
                    // Register Widening converters
                    var widenings = new Dictionary<ArrayType, Type[]>();
                    // Each list names the larger .NET types a scalar of that MIDELOR type may be
                    // read as; the value is read at its own width and converted with
                    // Convert.ChangeType.
                    widenings.Add(ArrayType.INT8, new Type[] { typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.UINT8, new Type[] { typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.INT16, new Type[] { typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.UINT16, new Type[] { typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.INT32, new Type[] { typeof(long), typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.UINT32, new Type[] { typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.INT64, new Type[] { typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.UINT64, new Type[] { typeof(float), typeof(double), typeof(decimal) });
                    widenings.Add(ArrayType.SINGLE, new Type[] { typeof(double) });
                    // Double has no real widenings but still receives the Complex entry below.
                    widenings.Add(ArrayType.DOUBLE, new Type[] { });
                    foreach (var typeList in widenings)
                    {
                        var midelorType = typeList.Key;
                        foreach (var toType in typeList.Value)
                        {
                            // Every pair must be new to the table; for example (INT8, sbyte) was
                            // already added by the loop above and so is not listed here.
                            MIDELORToManagedConverters.Add((midelorType, toType), MidelorNumeric_to_WidenedRealScalarNumeric);
                        }

                        // All numeric types can widen to complex
                        MIDELORToManagedConverters.Add((midelorType, typeof(System.Numerics.Complex)), MidelorNumeric_to_WidenedComplexScalarNumeric);
                    }
                    // A real double array may be requested as Complex[], Complex[,] or
                    // Complex[,,], with zero imaginary parts; other ranks go through the N-D
                    // complex entry.
                    MIDELORToManagedConverters.Add((ArrayType.DOUBLE, typeof(System.Numerics.Complex[])), MidelorDouble_to_1DComplex);
                    MIDELORToManagedConverters.Add((ArrayType.DOUBLE, typeof(System.Numerics.Complex[,])), MidelorDouble_to_2DComplex);
                    MIDELORToManagedConverters.Add((ArrayType.DOUBLE, typeof(System.Numerics.Complex[,,])), MidelorDouble_to_3DComplex);
                    MIDELORToManagedArrayConverters.Add((ArrayType.DOUBLE, typeof(Complex)), MidelorDouble_to_NDComplexNumeric);
                }
            }

            /// <summary>
            /// Copies the boxed value into temporary unmanaged memory in its native layout, has the
            /// factory create a 1x1 array of the mapped type from it, then frees the memory; the
            /// factory call has to take the bytes before the free.
            /// </summary>
            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle ScalarNumeric_to_MidelorNumeric(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                object managedObject,
                Type managedType)
            {
                // Char needs to be handled separately. Marshal.SizeOf() returns 1 for char type
                // but we need to go to 2 in order to handle all unicode representations.
                if (managedObject is char)
                {
                    managedObject = Convert.ChangeType(managedObject, TypeCode.UInt16);
                }

                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(managedObject));
                Marshal.StructureToPtr(managedObject, ptr, false);
                // Uses the original managedType, so a char still maps to CHAR although the boxed
                // value is now a ushort.
                ArrayType arrayType = _numericScalarTypeMapping[managedType];
                var arrayImplHandle = factory.CreateScalarArray(arrayType, ptr);
                Marshal.FreeHGlobal(ptr);
                return arrayImplHandle;
            }

            /// <summary>
            /// Copies the memory of a .NET numeric array, which is in .NET row-major order, into a
            /// new MIDELOR buffer and tags the result RowMajor, so no reordering is done in this
            /// direction.
            /// </summary>
            private static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NDNumeric_to_MidelorNumeric(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                Array array,
                Type arrayType,
                Type elementType)
            {
                int numberOfElements = array.Length;
                ArrayType midelorType = _numericScalarTypeMapping[elementType];

                // Allocate output buffer
                int elementSizeInBytes = GetElementSizeInBytes(elementType);
                (var buffer, var data) = factory.CreateBuffer(midelorType, (ulong)numberOfElements);

                // Copy over the data
                unsafe
                {
                    using (ManagedArrayHandle inputData = new ManagedArrayHandle(array))
                    {
                        // For example a double[1000] is 8000 bytes and takes the Buffer.MemoryCopy
                        // path, while a double[1025] is 8200 bytes and takes memcpy.
                        int bytesToCopy = numberOfElements * elementSizeInBytes;
                        // Hybrid copy approach for optimal performance across array sizes
                        // For small arrays (<= 8KB): Use Buffer.MemoryCopy for better CPU cache performance
                        // For large arrays (> 8KB): Use native memcpy for better bulk transfer performance
                        const int CacheOptimalThreshold = 8192; // 8KB threshold for cache vs bulk copy optimization

                        if (bytesToCopy <= CacheOptimalThreshold)
                        {
                            // Small array path: Buffer.MemoryCopy provides better CPU cache utilization for small data transfers
                            Buffer.MemoryCopy(inputData.PointerToFirstElement.ToPointer(), buffer.ToPointer(), bytesToCopy, bytesToCopy);
                        }
                        else
                        {
                            // Large array path: Native memcpy provides optimal bulk memory transfer performance
                            ConversionHelpers.Memcpy(buffer, inputData.PointerToFirstElement, bytesToCopy);
                        }
                    }
                }

                // store array dimensions 
                if (!IsWindows)
                {
                    // A 1-D array gets the shape 1xN here, as everywhere else.
                    var arrayDims = GetMidelorArrayDimsFromNetArray(array, stackalloc ulong[Math.Max(array.Rank, 2)]);
                    return factory.CreateArrayFromBuffer((buffer, data), arrayDims, midelorType, MemoryLayout.RowMajor);
                }

                // Windows: Avoid stackalloc, the dimensions are stored in a rented buffer
                var arrayRank = Math.Max(array.Rank, 2);
                // Rent may return a longer array, so the dimension count is passed separately and
                // only the first arrayRank entries are filled.
                var rentedArray = ArrayPool<ulong>.Shared.Rent(arrayRank);

                try
                {
                    GetMidelorArrayDimsFromNetArray(array, new Span<ulong>(rentedArray, 0, arrayRank));
                    return factory.CreateArrayFromBuffer((buffer, data), rentedArray, (ulong)arrayRank, midelorType, MemoryLayout.RowMajor);
                }
                finally
                {
                    // Returned in finally, after the factory has used the dimensions.
                    ArrayPool<ulong>.Shared.Return(rentedArray);
                }
            }

            // MidelorNumeric_to_ScalarNumeric() function handles converting from MIDELOR scalar array of any type 
            // to any numeric .NET scalar type. Requesting that it convert from MIDELOR arrays of more than one 
            // element to .NET scalar types is an error condition. It does a type-agnostic byte copy to grab
            // the resulting value out of the MIDELOR array.
            private static object MidelorNumeric_to_ScalarNumeric(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                // A 1x3 array asked for as double throws even though the element type matches.
                if (!arrayHandle.IsScalar)
                {
                    throw MIDELORException.FromArrayToScalarCast(targetType);
                }

                using (var inputIter = arrayHandle.ArrayBegin())
                {
                    // Pointer to the single element. targetType decides how many bytes are read
                    // and how, so callers pass a type of the same width as the MIDELOR element, as
                    // the registrations and the widening switch do.
                    IntPtr ptr = inputIter.GetPodValue();
                    object value;

                    // char requires special handling because Marshal.PtrToStructure() thinks that it's equivalent
                    // to 1-byte unsigned types whereas we want it to be '\0' compatible the same as it is in .NET.
                    if (targetType.Equals(typeof(char)))
                    {
                        // Reads two bytes as one UTF-16 unit.
                        value = Convert.ChangeType(Marshal.PtrToStructure<ushort>(ptr), TypeCode.Char);
                    }
                    else if (targetType.Equals(typeof(bool)))
                    {
                        // Reads one byte; any nonzero value becomes true.
                        value = Convert.ChangeType(Marshal.PtrToStructure<byte>(ptr), TypeCode.Boolean);
                    }
                    else
                    {
                        value = Marshal.PtrToStructure(ptr, targetType);
                    }

                    return value;
                }
            }

            // Returns an instance of the C# scalar type numeric type requested. 
            private static object MidelorNumeric_to_WidenedRealScalarNumeric(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                // Ultimately we're going to use the frameworks' existing behavior for widening the numeric
                // types. However, since the semantics of what it means to widen a type in C# differ from
                // MIDELOR, I've opted to do the transfer a bit more explicitly with respect to how we convert 
                // from MIDELOR arrays to C# scalars.

                Type scalarType;

                // Picks the .NET type with the MIDELOR element's own width so that the raw read is
                // exact before conversion; a uint8 holding 200 is read as byte 200 and then
                // changed to the requested short, 200.
                switch (midelorType)
                {
                    case ArrayType.INT8: scalarType = typeof(sbyte); break;
                    case ArrayType.UINT8: scalarType = typeof(byte); break;
                    case ArrayType.INT16: scalarType = typeof(short); break;
                    case ArrayType.UINT16: scalarType = typeof(ushort); break;
                    case ArrayType.INT32: scalarType = typeof(int); break;
                    case ArrayType.UINT32: scalarType = typeof(uint); break;
                    case ArrayType.INT64: scalarType = typeof(long); break;
                    case ArrayType.UINT64: scalarType = typeof(ulong); break;
                    case ArrayType.SINGLE: scalarType = typeof(float); break;
                    case ArrayType.DOUBLE: scalarType = typeof(double); break;
                    default: throw MIDELORException.FromInvalidCast(arrayHandle, targetType);
                }

                var scalar = MidelorNumeric_to_ScalarNumeric(midelor, factory, arrayHandle, midelorType, scalarType);
                // Convert.ChangeType performs the widening, for example int32 7 to decimal 7.
                return Convert.ChangeType(scalar, targetType);
            }

            // Returns a widened copy of any numeric MIDELOR array type into a C# complex scalar.
            private static object MidelorNumeric_to_WidenedComplexScalarNumeric(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                // Every source type is first widened to double, which then becomes the real part
                // of the Complex.
                var widenedReal = MidelorNumeric_to_WidenedRealScalarNumeric(midelor, factory, arrayHandle, midelorType, typeof(double));
                return new Complex((double)widenedReal, 0);
            }

            /// <summary>
            /// Copies a row or column vector straight into a new 1-D .NET array of the requested
            /// element type in one block copy.
            /// </summary>
            private static unsafe object MidelorNumeric_to_VectorNumeric(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                // a MIDELOR array which is not a vector cannot be converted to a 1-d array
                if (!arrayHandle.IsVector)
                {
                    throw MIDELORException.FromNonVectorToArrayCast(targetType);
                }

                // For example a 1x4 int32 array gives 16 bytes copied into an int[4].
                int numberOfElements = (int)arrayHandle.NumberOfElements;
                Type elementType = targetType.GetElementType();
                int elementSizeInBytes = GetElementSizeInBytes(elementType);
                int bytesToCopy = numberOfElements * elementSizeInBytes;
                Array result = Array.CreateInstance(elementType, numberOfElements);

                using (var inputIter = arrayHandle.ArrayBegin(false))
                using (ManagedArrayHandle outputData = new ManagedArrayHandle(result))
                {
                    // Both sides are contiguous, so one block copy moves the whole vector.
                    Buffer.MemoryCopy(inputIter.GetPodValue().ToPointer(), outputData.PointerToFirstElement.ToPointer(), bytesToCopy, bytesToCopy);
                }

                return result;
            }

            private static object MidelorNumeric_to_NDNumeric(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType,
                Type elementType)
            {
                // The rank comes from the requested array type, or from the MIDELOR array for
                // Array requests.
                int arrayRank = GetArrayRank(targetType, arrayHandle);
                return ConversionHelpers.MidelorNumeric_to_NumericNetArray(arrayHandle, arrayRank, elementType);
            }

            private static object MidelorNumeric_to_NDNumeric(MIDELORProvider midelor, MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory, MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ArrayType midelorType, Type targetType)
            {
                // Reverse lookup in the mapping table; each MIDELOR type appears under only one
                // .NET key, so First finds it, for example float for SINGLE.
                Type elementType = _numericScalarTypeMapping.Where(kv => kv.Value == midelorType).Select(kv => kv.Key).First();
                return MidelorNumeric_to_NDNumeric(midelor, factory, arrayHandle, midelorType, targetType, elementType);
            }

            /// <summary>
            /// Maps an empty array to null and a one-element array to its value; a 1x1 double 2.5
            /// requested as double? gives 2.5.
            /// </summary>
            private static object MidelorNumeric_to_NullableNumeric(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                ulong numberOfElements = arrayHandle.NumberOfElements;
                if (numberOfElements == 0)
                {
                    // input array is 0x0
                    return null;
                }
                else if (numberOfElements == 1)
                {
                    // input array is 1x1
                    return MidelorNumeric_to_ScalarNumeric(midelor, factory, arrayHandle, midelorType, Nullable.GetUnderlyingType(targetType));
                }

                // More than one element cannot fill a single nullable value.
                throw MIDELORException.FromInvalidCast(arrayHandle, targetType);
            }

            private static object MidelorDouble_to_1DComplex(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                // if the input MIDELOR array is not 1-d e.g. 2x3
                if (!arrayHandle.IsVector)
                {
                    throw MIDELORException.FromNonVectorToArrayCast(targetType);
                }

                // Reuses the vector copy, then widens each double to a Complex with zero imaginary
                // part.
                double[] arr = MidelorNumeric_to_VectorNumeric(midelor, factory, arrayHandle, ArrayType.DOUBLE, typeof(double[])) as double[];
                Complex[] output = new Complex[arr.Length];
                for (int i = 0; i < output.Length; i++)
                {
                    output[i] = arr[i];
                }
                return output;
            }

            private static object MidelorDouble_to_2DComplex(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                // Goes through the numeric N-D path first, which handles reordering, then converts
                // element by element, so the Complex result has the same shape as the double
                // array.
                double[,] input = ConversionHelpers.MidelorNumeric_to_NumericNetArray(arrayHandle, 2, typeof(double)) as double[,];

                int rows = input.GetLength(0);
                int columns = input.GetLength(1);

                Complex[,] arrReturn = new Complex[rows, columns];
                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < columns; j++)
                    {
                        arrReturn[i, j] = input[i, j];
                    }
                }

                return arrReturn;
            }

            private static object MidelorDouble_to_3DComplex(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType)
            {
                // Same approach as the two-dimensional case, with a third loop over pages.
                double[,,] input = ConversionHelpers.MidelorNumeric_to_NumericNetArray(arrayHandle, 3, typeof(double)) as double[,,];

                int rows = input.GetLength(0);
                int columns = input.GetLength(1);
                int pages = input.GetLength(2);


                Complex[,,] arrReturn = new Complex[rows, columns, pages];
                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < columns; j++)
                    {
                        for (int k = 0; k < pages; k++)
                        {
                            arrReturn[i, j, k] = input[i, j, k];
                        }
                    }
                }

                return arrReturn;
            }

            /// <summary>
            /// Obtains a real double array of the target rank, then fills a Complex array of the
            /// same shape by walking both buffers in the same flat order; with identical shapes,
            /// flat position i is the same element in both.
            /// </summary>
            private static unsafe object MidelorDouble_to_NDComplexNumeric(
                MIDELORProvider midelor,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle,
                ArrayType midelorType,
                Type targetType,
                Type elementType)
            {
                int arrayRank = GetArrayRank(targetType, arrayHandle);
                Array data = ConversionHelpers.MidelorNumeric_to_NumericNetArray(arrayHandle, arrayRank, typeof(double));

                int[] arrayDimensions = new int[data.Rank];
                for (int i = 0; i < arrayDimensions.Length; i++)
                {
                    arrayDimensions[i] = data.GetLength(i);
                }

                Array result = Array.CreateInstance(typeof(Complex), arrayDimensions);

                unsafe
                {
                    using (ManagedArrayHandle inputData = new ManagedArrayHandle(data))
                    using (ManagedArrayHandle outputData = new ManagedArrayHandle(result))
                    {
                        double* realData = (double*)inputData.PointerToFirstElement;
                        Complex* complexData = (Complex*)outputData.PointerToFirstElement;
                        for (int i = 0; i < data.Length; i++)
                        {
                            complexData[i] = realData[i];
                        }
                    }
                }

                return result;
            }
        }

        private static partial class ConversionHelpers
        {
            /// <summary>
            /// Reorders data stored with the first dimension varying fastest into row-major order
            /// for up to three dimensions. block2D is the product of all dimensions except the
            /// last; each outer pass fixes one combination of the leading subscripts and writes the
            /// elements along the last dimension, which lie block2D apart in the source. For a 2x3
            /// array, source positions 0, 2, 4 are written first, then 1, 3, 5.
            /// </summary>
            private static unsafe void SetNumericData_3dOrLess<T>(
                T* midelorArrayPtr,
                T* netArrayPtr,
                ReadOnlySpan<ulong> midelorArrayDims
                ) where T : unmanaged
            {
                var rank = midelorArrayDims.Length;
                int block2D = 1;

                for (int d = 0; d < rank - 1; ++d)
                {
                    block2D *= (int)midelorArrayDims[d];
                }

                var rows = (int)midelorArrayDims[0];
                var cols = (int)midelorArrayDims[rank - 1];
                int srcIndex = 0, dstIndex = 0, row = 0, col = 0;

                for (int k = 0; k < block2D; ++k)
                {
                    for (int i = 0; i < cols; ++i)
                    {
                        // row + col is the source offset of the leading subscripts, and block2D *
                        // i steps along the last dimension.
                        srcIndex = row + col + block2D * i;
                        netArrayPtr[dstIndex] = midelorArrayPtr[srcIndex];
                        ++dstIndex;
                    }

                    // col moves to the next value of the second subscript; once it reaches
                    // block2D, the first subscript advances and col starts again at 0.
                    col += rows;
                    if (col >= block2D)
                    {
                        ++row;
                        col = 0;
                    }
                }
            }

            /// <summary>
            /// Dispatches on element width to a copy over a primitive of the same size; only the
            /// bits move, so float and int share the 4-byte path and double, long and ulong share
            /// the 8-byte one.
            /// </summary>
            private static unsafe void SetNumericData_3dOrLess(
                IntPtr midelorData,
                IntPtr netDataPtr,
                ReadOnlySpan<ulong> midelorArrayDims,
                int elementSizeInBytes)
            {
                if (elementSizeInBytes == 1)
                {
                    SetNumericData_3dOrLess<byte>((byte*)midelorData, (byte*)netDataPtr, midelorArrayDims);
                }
                else if(elementSizeInBytes == 2)
                {
                    SetNumericData_3dOrLess<short>((short*)midelorData, (short*)netDataPtr, midelorArrayDims);
                }
                else if(elementSizeInBytes == 4)
                {
                    SetNumericData_3dOrLess<int>((int*)midelorData, (int*)netDataPtr, midelorArrayDims);
                }
                else if(elementSizeInBytes == 8)
                {
                    SetNumericData_3dOrLess<long>((long*)midelorData, (long*)netDataPtr, midelorArrayDims);
                }
                else if(elementSizeInBytes == sizeof(System.Numerics.Complex))
                {
                    SetNumericData_3dOrLess<System.Numerics.Complex>((System.Numerics.Complex*)midelorData, (System.Numerics.Complex*)netDataPtr, midelorArrayDims);
                }
            }

            /// <summary>
            /// Same width dispatch for four or more dimensions; each call starts the recursion at
            /// dimension 0 with offset 0 and stride 1.
            /// </summary>
            private static unsafe void SetNumericData_4DOrGreater(
                IntPtr midelorData,
                IntPtr netDataPtr,
                ReadOnlySpan<ulong> midelorArrayDims,
                int elementSizeInBytes)
            {
                if (elementSizeInBytes == 1)
                {
                    byte* src = (byte*)midelorData;
                    byte* dst = (byte*)netDataPtr;
                    SetNumericData_4DOrGreater<byte>(src, ref dst, midelorArrayDims, 0, 0, 1);
                }
                else if(elementSizeInBytes == 2)
                {
                    short* src = (short*)midelorData;
                    short* dst = (short*)netDataPtr;
                    SetNumericData_4DOrGreater<short>(src, ref dst, midelorArrayDims, 0, 0, 1);
                }
                else if (elementSizeInBytes == 4)
                {
                    int* src = (int*)midelorData;
                    int* dst = (int*)netDataPtr;
                    SetNumericData_4DOrGreater<int>(src, ref dst, midelorArrayDims, 0, 0, 1);
                }
                else if (elementSizeInBytes == 8)
                {
                    long* src = (long*)midelorData;
                    long* dst = (long*)netDataPtr;
                    SetNumericData_4DOrGreater<long>(src, ref dst, midelorArrayDims, 0, 0, 1);
                }
                else if (elementSizeInBytes == sizeof(System.Numerics.Complex))
                {
                    System.Numerics.Complex* src = (System.Numerics.Complex*)midelorData;
                    System.Numerics.Complex* dst = (System.Numerics.Complex*)netDataPtr;
                    SetNumericData_4DOrGreater<System.Numerics.Complex>(src, ref dst, midelorArrayDims, 0, 0, 1);
                }
            }

            /// <summary>
            /// Recursive column-major to row-major copy: each level walks one engine dimension,
            /// whose column-major stride is the product of the extents before it, and the last
            /// dimension writes its elements to dst in order, moving dst on.
            /// </summary>
            private static unsafe void SetNumericData_4DOrGreater<T>(
                T* src,
                ref T* dst,
                ReadOnlySpan<ulong> midelorArrayDims,
                int dim,
                int offset,
                int stride) where T : unmanaged
            {
                int extent = (int)midelorArrayDims[dim];
                for (int i = 0; i < extent; ++i)
                {
                    if (dim == midelorArrayDims.Length - 1)
                    {
                        *dst = src[offset + i * stride];
                        ++dst;
                    }
                    else
                    {
                        // The next dimension's stride is this stride times this extent; for
                        // 2x2x2x2 the strides are 1, 2, 4 and 8, so element (a, b, c, d) is read
                        // from source position a + 2b + 4c + 8d and written with d changing
                        // fastest.
                        SetNumericData_4DOrGreater(src, ref dst, midelorArrayDims, dim + 1, offset + i * stride, stride * extent);
                    }
                }
            }

            /// <summary>
            /// msvcrt supplies memcpy on Windows and libc elsewhere; each entry point binds to its
            /// library the first time it is called, so the unused one is never loaded.
            /// </summary>
            [DllImport("msvcrt", EntryPoint = "memcpy")]
            static extern IntPtr MemcpyWindows(IntPtr dest, IntPtr src, int count);
            [DllImport("libc", EntryPoint = "memcpy")]
            static extern IntPtr MemcpyUnix(IntPtr dest, IntPtr src, int count);
            public static IntPtr Memcpy(IntPtr dest, IntPtr src, int count)
            {
                // Chooses between the two entry points using the IsWindows flag.
                if(IsWindows)
                {
                    return MemcpyWindows(dest, src, count);
                }
                else
                {
                    return MemcpyUnix(dest, src, count);
                }
            }

            /// <summary>
            /// Creates the .NET array that receives the data: a 1-D array of all elements when the
            /// target is 1-D and the MIDELOR array is a vector; otherwise one shaped from the
            /// MIDELOR dimensions, dropping leading ones when MIDELOR has more dimensions and
            /// adding trailing ones when it has fewer. For example 1x1x2x3 at rank 2 gives [2,3],
            /// 2x3 at rank 3 gives [2,3,1], and 2x3 at rank 1 throws.
            /// </summary>
            private static Array CreateNetArrayWithDims(MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray, int netArrayRank, Type elementType)
            {
                var netArray = Array.CreateInstance(elementType, (int)midelorArray.NumberOfElements);

                if(netArrayRank != 1 || !midelorArray.IsVector)
                {
                    var maxRank = (int)midelorArray.Rank;
                    var midelorArrayDims = midelorArray.DimensionsSpan;
                    if(maxRank > netArrayRank)
                    {
                        midelorArrayDims = TrimLeadingOnes(midelorArrayDims, netArrayRank);
                    }

                    // Dimensions the trimmed span lacks default to 1.
                    int dim0 = midelorArrayDims.Length > 0 ? (int)midelorArrayDims[0] : 1;
                    int dim1 = midelorArrayDims.Length > 1 ? (int)midelorArrayDims[1] : 1;
                    int dim2 = midelorArrayDims.Length > 2 ? (int)midelorArrayDims[2] : 1;

                    // if the trimming is successful or netArray is less than 4D
                    switch (netArrayRank)
                    {
                        case 1:
                            netArray = Array.CreateInstance(elementType, dim0);
                            break;

                        case 2:
                            netArray = Array.CreateInstance(elementType, dim0, dim1);
                            break;

                        case 3:
                            netArray = Array.CreateInstance(elementType, dim0, dim1, dim2);
                            break;
                        default:
                            var netArrayDim = PadWithTrailingOnes(midelorArrayDims, netArrayRank);
                            netArray = Array.CreateInstance(elementType, netArrayDim);
                            break;
                    }
                }

                return netArray;
            }

            /// <summary>
            /// Copies the MIDELOR dimensions and fills the remaining entries with 1, so 2x3 at rank
            /// 5 gives [2,3,1,1,1].
            /// </summary>
            private static int[] PadWithTrailingOnes(ReadOnlySpan<ulong> midelorDims, int targetLen)
            {
                var netArrayDim = new int[targetLen];
                for (int i = 0; i < midelorDims.Length; ++i)
                {
                    netArrayDim[i] = (int)midelorDims[i];
                }

                for (int i = midelorDims.Length; i < targetLen; ++i)
                {
                    netArrayDim[i] = 1;
                }

                return netArrayDim;
            }
            /// <summary>
            /// Drops leading dimensions until exactly targetArrayRank remain; every dropped one
            /// must be 1 or an invalid-rank exception is thrown. For example 1x1x4 at rank 1 gives
            /// [4], while 2x1x4 at rank 2 throws.
            /// </summary>
            private static ReadOnlySpan<ulong> TrimLeadingOnes(ReadOnlySpan<ulong> array, int targetArrayRank)
            {
                if (array.Length == targetArrayRank)
                {
                    return array;
                }

                var leadingOnesCount = array.Length - targetArrayRank;
                for (int index = 0; index < leadingOnesCount; ++index)
                {
                    if (array[index] != 1)
                    {
                        throw MIDELORException.FromInvalidArrayRank(array.Length, targetArrayRank);
                    }
                }

                return array.Slice(leadingOnesCount);
            }
            /// <summary>
            /// Fits engine subscripts to an index of the .NET array made by CreateNetArrayWithDims
            /// or read by GetMidelorArrayDimsFromNetArray. A 1-D .NET array takes the linear index;
            /// otherwise the leading engine dimensions it drops and the trailing ones it adds are 1,
            /// so their subscripts are 0.
            /// </summary>
            private static void FitToNetIndex(ReadOnlySpan<int> midelorIndex, int linearIndex, Span<int> netIndex)
            {
                if (netIndex.Length == 1)
                {
                    netIndex[0] = linearIndex;
                    return;
                }

                int dropped = Math.Max(midelorIndex.Length - netIndex.Length, 0);
                for (int d = 0; d < netIndex.Length; ++d)
                {
                    // For MIDELOR dims 1x1x2x3 and a rank-2 .NET array, dropped is 2 and subscript
                    // (0,0,1,2) maps to [1,2]; for MIDELOR dims 2x3 and rank 4, (1,2) maps to
                    // [1,2,0,0].
                    netIndex[d] = d + dropped < midelorIndex.Length ? midelorIndex[d + dropped] : 0;
                }
            }

            /// <summary>
            /// Visits the engine elements once each in column-major order and hands the callback
            /// the engine subscripts.
            /// </summary>
            private static void CopyElementsToNetArray(
                GetElementFromMidelorArrayIndex getValueFunc,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray,
                ReadOnlySpan<ulong> midelorArrayDims,
                Array netArray,
                int length)
            {
                Span<int> index = stackalloc int[midelorArrayDims.Length];
                Span<int> netIndex = stackalloc int[netArray.Rank];
                // length is the MIDELOR element count, so the loop visits each element once
                // without relying on the return value of IncrementIndex.
                for (int linearIndex = 0; linearIndex < length; ++linearIndex)
                {
                    FitToNetIndex(index, linearIndex, netIndex);
                    SetArrayValueOptimized(netArray, netIndex, getValueFunc(midelorArray, index));
                    // Advancing after the copy keeps index and linearIndex in step: linear
                    // position k is always the column-major position of the current subscripts.
                    IncrementIndex(index, midelorArrayDims);
                }
            }

            /// <summary>
            /// The same walk as CopyElementsToNetArray, in the other direction.
            /// </summary>
            private static void CopyElementsToMidelorArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray,
                Array netArray,
                ReadOnlySpan<ulong> midelorArrayDims,
                SetIndexFromNetArrayElement setValueFunc)
            {
                Span<int> index = stackalloc int[midelorArrayDims.Length];
                Span<int> netIndex = stackalloc int[netArray.Rank];
                // The MIDELOR dims were taken from this .NET array, so its length equals the
                // MIDELOR element count and the walk covers both arrays exactly.
                for (int linearIndex = 0; linearIndex < netArray.Length; ++linearIndex)
                {
                    FitToNetIndex(index, linearIndex, netIndex);
                    setValueFunc(midelorArray, GetArrayValueOptimized(netArray, netIndex), index);
                    IncrementIndex(index, midelorArrayDims);
                }
            }

            /// <summary>
            /// Callback that reads one MIDELOR element at the given subscripts and returns it boxed
            /// for the .NET array.
            /// </summary>
            public delegate object GetElementFromMidelorArrayIndex(MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, ReadOnlySpan<int> index);

            /// <summary>
            /// Numeric MIDELOR array to .NET array of the given rank and element type: empty input
            /// returns the already-shaped empty array, row-major data and vectors are block-copied,
            /// and other data is reordered by the routine for three dimensions or fewer or the one
            /// for four or more.
            /// </summary>
            public static Array MidelorNumeric_to_NumericNetArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray,
                int netArrayRank,
                Type elementType)
            {
                // The full MIDELOR dimensions drive the reordering; leading or trailing dimensions
                // of 1 that the .NET shape drops or adds do not change the flat row-major order.
                var midelorArrayDims = midelorArray.DimensionsSpan;
                var netArray = CreateNetArrayWithDims(midelorArray, netArrayRank, elementType);

                // Number of elements in MIDELOR array. If it's NDArray, it includes all elements in the enumerated view.
                ulong numberOfElements = midelorArray.NumberOfElements;

                // Empty input array will return empty output array
                if (numberOfElements == 0)
                {
                    return netArray;
                }

                int elementSizeInBytes = GetElementSizeInBytes(elementType);
                // For example a 2x3 double array gives 48 bytes.
                ulong bytesToCopy = numberOfElements * (ulong)elementSizeInBytes;

                unsafe
                {
                    using (ManagedArrayHandle outputData = new ManagedArrayHandle(netArray))
                    using (IteratorImplHandle inputIter = midelorArray.ArrayBegin(false))
                    {
                        IntPtr inputData = inputIter.GetPodValue();
                        // Optimized copy strategy
                        if (midelorArray.MemoryLayout == MemoryLayout.RowMajor || midelorArray.IsVector)
                        {
                            System.Buffer.MemoryCopy(inputData.ToPointer(), outputData.PointerToFirstElement.ToPointer(), bytesToCopy, bytesToCopy);
                        }
                        else
                        {
                            if (midelorArrayDims.Length <= 3)
                            {
                                SetNumericData_3dOrLess(inputData, outputData.PointerToFirstElement, midelorArrayDims, elementSizeInBytes);
                            }
                            else
                            {
                                SetNumericData_4DOrGreater(inputData, outputData.PointerToFirstElement, midelorArrayDims, elementSizeInBytes);
                            }
                        }
                    }
                }

                return netArray;
            }

            /// <summary>
            /// Generic element-by-element conversion: shapes the .NET array from the requested rank
            /// and fills it by calling getValueFunc at each MIDELOR subscript, first dimension
            /// fastest.
            /// </summary>
            public static Array MidelorArray_to_NetArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray,
                Type targetType,
                Type elementType,
                GetElementFromMidelorArrayIndex getValueFunc)
            {
                // Number of elements in MIDELOR array. If it's NDArray, it includes all elements in the enumerated view.
                int length = (int)midelorArray.NumberOfElements;
                int netArrayRank = GetArrayRank(targetType, midelorArray);
                var midelorArrayDims = midelorArray.DimensionsSpan;
                var netArray = CreateNetArrayWithDims(midelorArray, netArrayRank, elementType);

                CopyElementsToNetArray(getValueFunc, midelorArray, midelorArrayDims, netArray, length);

                return netArray;
            }

            /// <summary>
            /// Callback that writes one boxed .NET element into the MIDELOR array at the given
            /// subscripts.
            /// </summary>
            public delegate void SetIndexFromNetArrayElement(MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle arrayHandle, object value, ReadOnlySpan<int> index);
            /// <summary>
            /// Creates a MIDELOR array of the given type shaped from the .NET array, so a 1-D array
            /// of length 4 becomes 1x4, and fills it through setValueFunc unless the .NET array is
            /// empty.
            /// </summary>
            public static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetArray_to_MidelorArray(
                MathWorks.MIDELOR.Types.SafeHandles.ArrayFactoryHandle factory,
                Array netArray,
                ArrayType targetType,
                SetIndexFromNetArrayElement setValueFunc)
            {
                // Allocate result array to save dimension for the MIDELOR array.
                var midelorArrayRank = Math.Max(netArray.Rank, 2);
                var arrayDims = GetMidelorArrayDimsFromNetArray(netArray, stackalloc ulong[midelorArrayRank]);
                var midelorArray = factory.CreateArrayWithDims(arrayDims, targetType);

                // Empty array will return empty MIDELOR array
                if (netArray.Length != 0)
                {
                    CopyElementsToMidelorArray(midelorArray, netArray, arrayDims, setValueFunc);
                }

                return midelorArray;
            }

            /// <summary>
            /// Overload for callers that have already created and shaped the MIDELOR array
            /// themselves, as the struct and object converters do, and pass its dims in.
            /// </summary>
            public static MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle NetArray_to_MidelorArray(
                Array netArray,
                MathWorks.MIDELOR.Types.SafeHandles.ArrayImplHandle midelorArray,
                ReadOnlySpan<ulong> midelorArrayDims,
                SetIndexFromNetArrayElement setValueFunc)
            {
                // Empty array will return empty MIDELOR array
                if (netArray.Length != 0)
                {
                    CopyElementsToMidelorArray(midelorArray, netArray, midelorArrayDims, setValueFunc);
                }
                return midelorArray;
            }
        }
    }
}
