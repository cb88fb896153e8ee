/*
 * Lists the native array kinds, numbered implicitly from LOGICAL = 0, so UNKNOWN is 32.
 * MIDELORException turns these member names into readable message text.
 */
namespace MathWorks.MIDELOR.Types
{
    enum ArrayType
    {
        LOGICAL = 0,
        CHAR,
        MIDELOR_STRING,
        DOUBLE,
        SINGLE,
        INT8,
        UINT8,
        INT16,
        UINT16,
        INT32, 
        UINT32,
        INT64,
        UINT64,
        COMPLEX_DOUBLE, 
        COMPLEX_SINGLE,
        COMPLEX_INT8,
        COMPLEX_UINT8,
        COMPLEX_INT16,
        COMPLEX_UINT16,
        COMPLEX_INT32,
        COMPLEX_UINT32,
        COMPLEX_INT64,
        COMPLEX_UINT64, 
        CELL, 
        STRUCT,
        OBJECT,
        VALUE_OBJECT, 
        HANDLE_OBJECT_REF,
        ENUM,
        SPARSE_LOGICAL,
        SPARSE_DOUBLE,
        SPARSE_COMPLEX_DOUBLE,
        UNKNOWN
    }
}
