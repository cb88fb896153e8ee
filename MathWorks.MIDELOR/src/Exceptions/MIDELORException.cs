/*
 * Builds the error text and exception objects for the bridge between .NET and MIDELOR. Each
 * internal static factory fills one message template with String.Format and returns a new
 * exception, which the caller then throws. Many factories return standard .NET types such as
 * InvalidCastException, ArgumentException, KeyNotFoundException, MissingFieldException and
 * InvalidOperationException, which do not derive from MIDELORException, so catching
 * MIDELORException alone misses them. Messages that name a MIDELOR array kind go through
 * GetReadableArrayType, and messages that name a .NET type mostly use its FullName. The class
 * holds no instance state, and the only shared data is one read-only lookup table.
 */
using MathWorks.MIDELOR.Types;
using MathWorks.MIDELOR.Types.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MathWorks.MIDELOR.Exceptions
{
    /// <summary>
    /// Represents errors that occur within the MIDELOR .NET Bridge. In addition to a human
    /// readable error message, this exception also contains a <c>Data</c> dictionary that contextualizes the error with
    /// error specific information.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class MIDELORException : Exception
    {
        // This file collects all the error strings in one place for readability and an easier
        // place to localize if the framework ever gets more languages in the future
        private const string DataArray = "An unmanaged API returned the error code {0}.";

        /// <summary>
        /// Filled with a .NET type's FullName; FromMidelorPackageAsFunctionInput also uses this
        /// template and then appends its own hint.
        /// </summary>
        private const string UnsupportedTypeExceptionFormat = "Conversion of .NET type {0} to a native MIDELOR type is not supported.";

        /// <summary>
        /// Takes the readable array kind, a shape word and the target type, e.g. "Conversion from
        /// MIDELOR complex double vector to System.Int32[] is not supported."
        /// </summary>
        private const string InvalidCast = "Conversion from MIDELOR {0} {1} to {2} is not supported.";
        private const string InvalidCast_ArrayToScalar = "Unable to convert from nonscalar MIDELOR array to {0}.";
        private const string InvalidCast_NonVectorToArray = "Unable to convert from nonvector MIDELOR Array to {0}.";
        private const string InvalidCast_WrongTupleCount = "Unable to convert to {0} element tuple from {1} MIDELOR outputs.";
        private const string InvalidCast_ExpectedTuple = "Unable to convert to {0} from {1} MIDELOR outputs.";
        private const string InvalidCast_ZeroMidelorOutputs = "The MIDELOR function did not return any outputs.";
        /// <summary>
        /// For example, ranks 3 and 2 give "Unable to convert 3-dimensional MIDELOR array to
        /// 2-dimensional .NET array."
        /// </summary>
        private const string InvalidCast_BadTargetRank = "Unable to convert {0}-dimensional MIDELOR array to {1}-dimensional .NET array.";
        private const string InvalidCast_ExpectedCellstr = "Unable to convert from non-cellstring MALTAB array to {0}.";

        private const string CannotSetValueObjectProperty = "Setting properties on a MIDELOR value object not supported.";

        private const string InvalidVariableName = "Invalid variable name {0}.";
        private const string KeyNotFoundMessage = "Variable {0} not found in MIDELOR workspace.";

        private const string InvalidMidelorObjectArray = "Unable to construct a MIDELOR object array with the provided elements.";

        // Errors when calling MIDELOR functions
        private const string EmptyMidelorObjectArray = "Creating an empty MIDELOR object array is not supported.";
        private const string MustUnpackOutputs_AsFunctionInput = "Multiple MIDELOR outputs must be cast to a ValueTuple and unpacked before being used as function inputs.";
        private const string MustUnpackOutputs_PropMethodAccess = "Multiple MIDELOR outputs must be cast to a ValueTuple and unpacked before accessing properties or methods.";
        /// <summary>
        /// Starts with a space because it is appended directly after the closing period of the
        /// unsupported-type sentence.
        /// </summary>
        private const string MidelorPackage_AsFunctionInput = " Call MIDELOR functions using the () operator.";
        private const string MidelorPackage_TryConvert = "Conversion from MathWorks.MIDELOR.Types.MIDELORPackage to {0} is not supported. Call MIDELOR functions using the () operator.";

        // Errors when calling property setter/getters
        private const string MIDELORObject_ExpectedScalar = "Accessing properties and methods not supported for nonscalar MIDELOR objects.";
        /// <summary>
        /// Used only when the array kind is not one of the object kinds; see
        /// FromExpectedMidelorObjectScalar.
        /// </summary>
        private const string MIDELORObject_ExpectedMidelorObject = "Accessing properties and methods not supported for MIDELOR {0}.";

        /// <summary>
        /// Replaces the name-derived wording for three kinds. After construction the table is only
        /// read, through TryGetValue.
        /// </summary>
        private static readonly Dictionary<ArrayType, string> ReadableArrayType = new Dictionary<ArrayType, string>
        {
            { ArrayType.HANDLE_OBJECT_REF, "handle object" },
            { ArrayType.MIDELOR_STRING, "string" },
            { ArrayType.OBJECT, "opaque object" },
        };

        /// <summary>
        /// Turns an ArrayType into the wording used in messages. A table entry takes priority;
        /// otherwise the wording comes from the member name.
        /// </summary>
        private static string GetReadableArrayType(ArrayType type)
        {
            if (ReadableArrayType.TryGetValue(type, out string rval))
            {
                return rval;
            }
            else
            {
                // Lowercases the member name and replaces underscores with spaces, so
                // COMPLEX_DOUBLE becomes "complex double" and SPARSE_LOGICAL becomes "sparse
                // logical". Without its table entry, MIDELOR_STRING would read "midelor string".
                return type.ToString().ToLower().Replace('_', ' ');
            }
        }

        // Errors when using MIDELOR structs from .NET
        private const string InvalidFieldName = "Invalid field name {0}.";
        private const string SettingTheValuesOfMIDELORStruct = "Setting the values of a MIDELOR struct is unsupported.";
        private const string FieldNotFoundMessage = "Field {0} not found in MIDELOR struct.";
        private const string DuplicateFieldMessage = "Field {0} is a duplicate field, all fields must be unique.";
        private const string InvalidMIDELORStructArrayMessage = "All structs in a MIDELOR struct array must have the same fields.";

        // Errors when using MIDELOR enums
        private const string EnumerationIsNotInEnumMessage = "{0} is not part of the {1} enum.";

        // Errors when using dictionaries
        private const string ImplementsMultipleDictionaryInterfaces_NetToMidelor = "Conversion of .NET type {0} to a MIDELOR dictionary is not supported because it implements System.Collections.Generic.IDictionary<,> more than once.";
        /// <summary>
        /// Texts for the .NET-to-MIDELOR direction take a .NET type's FullName, while the
        /// MIDELOR-to-.NET texts below take the readable ArrayType wording.
        /// </summary>
        private const string DictionaryKeysNotSupported_NetToMidelor = "Conversion of .NET type {0} as keys in a dictionary is not supported.";
        private const string DictionaryValuesNotSupported_NetToMidelor = "Conversion of .NET type {0} as values in a dictionary is not supported.";

        private const string DictionaryIncorrectType_MidelorToNet = "Conversion of a MIDELOR dictionary entry from MIDELOR type {0} to {1} is not supported.";
        private const string DictionaryKeysNotSupported_MidelorToNet = "Conversion of MIDELOR type {0} as keys in a MIDELOR dictionary is not supported.";
        private const string DictionaryValuesNotSupported_MidelorToNet = "Conversion of MIDELOR type {0} as values in a MIDELOR dictionary is not supported.";
        
        /// <summary>
        /// Constructs a new instance of MIDELORException.
        /// </summary>
        public MIDELORException() { }

        /// <summary>
        /// Constructs a new instance of MIDELORException.
        /// </summary>
        /// <param name="message">The error message.</param>
        public MIDELORException(string message)
            : base(message) { }

        /// <summary>
        /// Constructs a new instance of MIDELORException.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The internal error that caused this exception.</param>
        public MIDELORException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Wraps a failure code reported by the unmanaged data-array layer in the library's own
        /// base exception type.
        /// </summary>
        internal static MIDELORException FromDataArrayExceptionType(DataArrayExceptionType exceptionType)
        {
            // The enum is formatted by member name, so OutOfMemory yields "An unmanaged API
            // returned the error code OutOfMemory."; a value with no named member prints as its
            // number.
            return new MIDELORException(String.Format(DataArray, exceptionType));
        }

        internal static UnsupportedTypeException FromUnsupportedType(Type type)
        {
            return new UnsupportedTypeException(String.Format(UnsupportedTypeExceptionFormat, type.FullName));
        }

        internal static InvalidCastException FromInvalidCast(ArrayImplHandle sourceArray, Type targetType)
        {
            // IsScalar is tested before IsVector, so an array for which both are true is called
            // "scalar". If neither is true, it is called "array".
            return new InvalidCastException(String.Format(InvalidCast, GetReadableArrayType(sourceArray.ArrayType), sourceArray.IsScalar ? "scalar" : sourceArray.IsVector ? "vector" : "array", targetType.FullName));
        }

        internal static InvalidCastException FromExpectedCellstring(Type targetType)
        {
            // Passes the Type itself rather than its FullName, so the text comes from
            // Type.ToString().
            return new InvalidCastException(String.Format(InvalidCast_ExpectedCellstr, targetType));
        }

        internal static InvalidCastException FromArrayToScalarCast(Type targetType)
        {
            return new InvalidCastException(String.Format(InvalidCast_ArrayToScalar, targetType.FullName));
        }

        internal static InvalidCastException FromNonVectorToArrayCast(Type type)
        {
            // Like FromExpectedCellstring, this formats the Type object directly instead of its
            // FullName.
            return new InvalidCastException(String.Format(InvalidCast_NonVectorToArray, type));
        }

        /// <summary>
        /// A one-element target is treated as a plain conversion and reports the target type.
        /// Larger tuples report only the element count against the output count, for example "3
        /// element tuple from 2 MIDELOR outputs".
        /// </summary>
        internal static InvalidCastException FromInvalidTupleCast(Type targetType, int expectedN, int tupleElementCount)
        {
            if (tupleElementCount == 1)
            {
                // Names the target type and treats expectedN as the output count, e.g. "Unable to
                // convert to System.Double from 2 MIDELOR outputs."
                return new InvalidCastException(String.Format(InvalidCast_ExpectedTuple, targetType, expectedN));
            }
            else
            {
                // The element count comes first and the output count second, matching the order of
                // the template's placeholders.
                return new InvalidCastException(String.Format(InvalidCast_WrongTupleCount, tupleElementCount, expectedN));
            }
        }

        internal static InvalidCastException FromZeroMidelorOutputs()
        {
            return new InvalidCastException(InvalidCast_ZeroMidelorOutputs);
        }

        internal static InvalidCastException FromInvalidArrayRank(long midelorArrayRank, long netArrayRank)
        {
            // The ranks are longs and are printed as plain numbers in the order MIDELOR rank, then
            // .NET rank.
            return new InvalidCastException(String.Format(InvalidCast_BadTargetRank, midelorArrayRank, netArrayRank));
        }

        internal static InvalidOperationException FromSettingValueObjectProperty()
        {
            return new InvalidOperationException(CannotSetValueObjectProperty);
        }

        internal static ArgumentException FromInvalidVariableName(string varname, string paramname)
        {
            // paramname becomes the ArgumentException's ParamName and is kept apart from the
            // message text.
            return new ArgumentException(String.Format(InvalidVariableName, varname), paramname);
        }
        
        internal static KeyNotFoundException FromUnknownVariableName(string varname, MIDELORExecutionException mee)
        {
            // Keeps the MIDELOR execution error as the inner exception, so its message and stack
            // text stay reachable from the KeyNotFoundException.
            return new KeyNotFoundException(String.Format(KeyNotFoundMessage, varname), mee);
        }

        internal static InvalidCastException FromInvalidMidelorObjectArray()
        {
            return new InvalidCastException(InvalidMidelorObjectArray);
        }

        internal static InvalidCastException FromEmptyMidelorObjectArray()
        {
            return new InvalidCastException(EmptyMidelorObjectArray);
        }

        internal static UnsupportedTypeException FromMustUnpackOutputsForFunctionInput()
        {
            return new UnsupportedTypeException(MustUnpackOutputs_AsFunctionInput);
        }

        internal static InvalidOperationException FromMustUnpackOutputsForPropOrMethodAccess()
        {
            return new InvalidOperationException(MustUnpackOutputs_PropMethodAccess);
        }

        internal static UnsupportedTypeException FromMidelorPackageAsFunctionInput()
        {
            // This reuses the generic unsupported-type text for MIDELORPackage and then appends the
            // hint about calling with ().
            return new UnsupportedTypeException(String.Format(UnsupportedTypeExceptionFormat, typeof(MIDELORPackage).FullName) + MidelorPackage_AsFunctionInput);
        }

        internal static InvalidCastException FromMidelorPackageTryConvert(Type targetType)
        {
            return new InvalidCastException(String.Format(MidelorPackage_TryConvert, targetType.FullName));
        }

        /// <summary>
        /// Chooses between two texts. For the three object kinds the array is an object but not a
        /// scalar; for any other kind the value is not an object at all.
        /// </summary>
        internal static InvalidOperationException FromExpectedMidelorObjectScalar(ArrayType arrayType)
        {
            if (arrayType == ArrayType.OBJECT || arrayType == ArrayType.VALUE_OBJECT || arrayType == ArrayType.HANDLE_OBJECT_REF)
            {
                return new InvalidOperationException(MIDELORObject_ExpectedScalar);
            }

            // For example, STRUCT gives "Accessing properties and methods not supported for
            // MIDELOR struct.", and MIDELOR_STRING reads "string" through the lookup table.
            return new InvalidOperationException(String.Format(MIDELORObject_ExpectedMidelorObject, GetReadableArrayType(arrayType)));
        }

        internal static InvalidOperationException FromSettingValueOfMIDELORStruct()
        {
            return new InvalidOperationException(SettingTheValuesOfMIDELORStruct);
        }

        /// <summary>
        /// This shares its text with FromInvalidMIDELORIdentifierDuringConversion; only the
        /// exception type differs, ArgumentException here versus InvalidCastException there.
        /// </summary>
        internal static ArgumentException FromInvalidMIDELORIdentifierInConstructor(string identifier)
        {
            return new ArgumentException(String.Format(InvalidFieldName, identifier));
        }

        internal static InvalidCastException FromInvalidMIDELORIdentifierDuringConversion(string identifier)
        {
            return new InvalidCastException(String.Format(InvalidFieldName, identifier));
        }

        internal static MissingFieldException FromMissingStructField(string field)
        {
            // MissingFieldException comes from System, so callers catch it separately from
            // MIDELORException.
            return new MissingFieldException(String.Format(FieldNotFoundMessage, field));
        }

        internal static ArgumentException FromDuplicateStructField(string field)
        {
            return new ArgumentException(String.Format(DuplicateFieldMessage, field));
        }

        internal static InvalidCastException FromInvalidStructArray()
        {
            return new InvalidCastException(InvalidMIDELORStructArrayMessage);
        }

        internal static InvalidCastException FromEnumerationNotInEnum(string midelorEnumeration, string netEnumName)
        {
            // The MIDELOR member comes first and the .NET enum name second, e.g. "Purple" and
            // "Color" give "Purple is not part of the Color enum."
            return new InvalidCastException(String.Format(EnumerationIsNotInEnumMessage, midelorEnumeration, netEnumName));
        }

        internal static InvalidCastException FromDictionaryImplementedMultipleTimes(Type type)
        {
            // Raised when a .NET type implements the generic dictionary interface more than once,
            // so no single key and value type can be chosen.
            return new InvalidCastException(String.Format(ImplementsMultipleDictionaryInterfaces_NetToMidelor, type.FullName));
        }

        internal static InvalidCastException FromUnsupportedDictionaryKeys_NetToMidelor(Type keyType)
        {
            return new InvalidCastException(String.Format(DictionaryKeysNotSupported_NetToMidelor, keyType.FullName));
        }

        internal static InvalidCastException FromUnsupportedDictionaryValues_NetToMidelor(Type valueType)
        {
            return new InvalidCastException(String.Format(DictionaryValuesNotSupported_NetToMidelor, valueType.FullName));
        }

        internal static InvalidCastException FromIncorrectDictionaryType_MidelorToNet(ArrayType sourceType, Type target)
        {
            // Reports both sides: the readable MIDELOR kind of the entry and the full name of the
            // requested .NET type.
            return new InvalidCastException(String.Format(DictionaryIncorrectType_MidelorToNet, GetReadableArrayType(sourceType), target.FullName));
        }

        internal static InvalidCastException FromUnsupportedDictionaryKeys_MidelorToNet(ArrayType sourceType)
        {
            return new InvalidCastException(String.Format(DictionaryKeysNotSupported_MidelorToNet, GetReadableArrayType(sourceType)));
        }

        internal static InvalidCastException FromUnsupportedDictionaryValues_MidelorToNet(ArrayType sourceType)
        {
            return new InvalidCastException(String.Format(DictionaryValuesNotSupported_MidelorToNet, GetReadableArrayType(sourceType)));
        }
    }
}
