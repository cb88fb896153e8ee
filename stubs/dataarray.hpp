// Stand-in for the engine's native data-array library (libMidelorDataArray): the array model that
// the library's C entry points, the runtime stand-in and the dotnet_mcos stand-in share. Written
// from what the C# callers in MathWorks.MIDELOR need; it is not the maker's library.
#pragma once

#include <cstdint>
#include <map>
#include <memory>
#include <optional>
#include <string>
#include <vector>

namespace stub {

// Numbered as MathWorks.MIDELOR.Types.ArrayType.
enum class ArrayType : int {
    LOGICAL = 0, CHAR, MIDELOR_STRING, DOUBLE, SINGLE, INT8, UINT8, INT16, UINT16, INT32, UINT32,
    INT64, UINT64, COMPLEX_DOUBLE, COMPLEX_SINGLE, COMPLEX_INT8, COMPLEX_UINT8, COMPLEX_INT16,
    COMPLEX_UINT16, COMPLEX_INT32, COMPLEX_UINT32, COMPLEX_INT64, COMPLEX_UINT64, CELL, STRUCT,
    OBJECT, VALUE_OBJECT, HANDLE_OBJECT_REF, ENUM, SPARSE_LOGICAL, SPARSE_DOUBLE,
    SPARSE_COMPLEX_DOUBLE, UNKNOWN
};

// Numbered as MathWorks.MIDELOR.Types.MemoryLayout.
enum class MemoryLayout : int { ColumnMajor = 0, RowMajor = 1, Unknown = 2 };

// The codes of MathWorks.MIDELOR.Types.DataArrayExceptionType that this stand-in reports.
enum Error : int {
    NO_EXCEPTION = 0,
    InvalidArrayIndex = 1,
    InvalidDataType = 8,
    InvalidArrayType = 9,
    InvalidFieldName = 10,
    DuplicateFieldNameInStructArray = 18,
    FeatureNotSupported = 22,
};

// Thrown inside the library and turned into its code at the C boundary.
struct Failure {
    Error code;
};

struct Object;

struct Array {
    ArrayType type = ArrayType::DOUBLE;
    std::vector<uint64_t> dims{0, 0};
    MemoryLayout layout = MemoryLayout::ColumnMajor;
    std::vector<unsigned char> pod;                      // numeric, logical, char, complex
    std::vector<std::optional<std::u16string>> strings;  // string; nullopt is a missing string
    std::vector<Array> cells;                            // cell
    std::vector<std::string> fields;                     // struct: one field list for all
    std::vector<Array> values;                           // struct: element * fields.size() + field
    std::string className;                               // enum
    std::vector<std::string> enums;                      // enum: one member name per element
    std::vector<std::shared_ptr<Object>> objects;        // object kinds

    uint64_t numel() const;
    Array clone() const;  // a copy that shares handle objects and copies value objects
};

struct Object {
    std::string className;
    bool isHandle = false;
    std::map<std::string, Array> properties;
};

size_t element_size(ArrayType type);
bool is_pod(ArrayType type);
bool is_object(ArrayType type);

// Allocates an array of that type and shape with default elements; at least two dimensions are
// kept and trailing singleton dimensions above two are dropped.
Array make_array(ArrayType type, const uint64_t* dims, uint64_t numDims);
Array make_array(ArrayType type, std::vector<uint64_t> dims);
Array make_char_row(const std::u16string& text);
Array make_double(double value);
Array make_struct(std::vector<uint64_t> dims, std::vector<std::string> fields);

// Offset in memory of the element at a column-major linear index, for the array's layout.
uint64_t physical_index(const Array& array, uint64_t linearIndex);
// The element's pod bytes at a column-major linear index.
const unsigned char* element_data(const Array& array, uint64_t linearIndex);
// Column-major linear index for one linear subscript or several column-major subscripts.
uint64_t linear_index(const Array& array, const std::vector<uint64_t>& subscripts);

Array& field(Array& structArray, uint64_t element, const std::string& name);
std::u16string char_text(const Array& charArray);

// What the C handles point at.
struct ArrayHandle {
    std::shared_ptr<Array> array;
};
struct ObjectHandle {
    std::shared_ptr<Object> object;
};

ArrayHandle* new_handle(Array array);

}  // namespace stub
