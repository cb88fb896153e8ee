/*
 * Lists failure codes from the unmanaged data-array layer. NO_EXCEPTION marks success, and
 * MIDELORException.FromDataArrayExceptionType prints a member's name in its message.
 */
namespace MathWorks.MIDELOR.Types
{
    /// <summary>
    /// Members are numbered implicitly from NO_EXCEPTION = 0, so their order defines each code's
    /// value.
    /// </summary>
    internal enum DataArrayExceptionType
    {
        NO_EXCEPTION = 0,
        InvalidArrayIndex,
        StringIndexMustBeLast,
        StringIndexNotValid,
        CantAssignArrayToThisArray,
        NotEnoughIndicesProvided,
        TooManyIndicesProvided,
        CanOnlyUseOneStringIndex,
        InvalidDataType,
        InvalidArrayType,
        InvalidFieldName,
        FailedToLoadLibMidelorDataArray,
        FailedToResolveSymbol,
        MustSpecifyClassName,
        WrongNumberOfEnumsSupplied,
        NonAsciiCharInInputData,
        NonAsciiCharInRequestedAsciiOutput,
        InvalidDimensionsInSparseArray,
        DuplicateFieldNameInStructArray,
        /// <summary>
        /// Counted from zero in declaration order, this member has the value 19.
        /// </summary>
        OutOfMemory,
        SystemError,
        CantIndexIntoEmptyArray,
        FeatureNotSupported,
        InvalidMemoryLayout,
        InvalidDimensionsInRowMajorArray,
        InvalidTypeInRowMajorArray,
        NumberOfElementsExceedsMaximum,
        InvalidHeterogeneousArray,
        ObjectNotAccessible,
        InvalidNumberOfElementsProvided
    }
}
