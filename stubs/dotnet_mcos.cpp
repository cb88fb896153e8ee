// Plain stand-in for the engine's .NET bridge (dotnet_mcos): the two conversions that
// dotnetcli/src/dotnetcli/DeployedDataConversion.cs calls, between a dotnetcli.interop
// ManagedObjectInfo record and an array of the data-array stand-in. It is not the maker's bridge.
#include "dataarray.hpp"

#include <cstdlib>
#include <cstring>

using namespace stub;

namespace {

// System.TypeCode
namespace TypeCode {
enum : int32_t {
    Empty = 0, Object = 1, DBNull = 2, Boolean = 3, Char = 4, SByte = 5, Byte = 6, Int16 = 7, UInt16 = 8,
    Int32 = 9, UInt32 = 10, Int64 = 11, UInt64 = 12, Single = 13, Double = 14, Decimal = 15, DateTime = 16,
    String = 18
};
}

// Field by field as dotnetcli.interop.ManagedObjectInfo.
struct ManagedObjectInfo {
    int64_t Bytes;
    void* ObjectType;
    uint64_t NumelIfArrayOrString;
    uint64_t* DimsPtr;
    uint64_t NumDims;
    uint64_t NumJaggedDims;
    int32_t ObjTypeCode;
    uint8_t IsJaggedArray;
    uint8_t IsMultiDimJaggedArray;
    uint8_t IsSystemReflectionMissing;
    uint8_t IsComObject;
    uint8_t IsExactlySystem__ComObject;
    uint8_t DoNotReleaseComObjectOnDestruction;
    uint8_t AllocatedFromUnloadingAssembly;
    uint8_t IsEnum;
};

using ErrorCallback = void (*)(const char*);

// The numeric scalar type codes with their array types, in the order of both enums.
ArrayType scalar_type(int32_t typeCode)
{
    switch (typeCode) {
    case TypeCode::Boolean: return ArrayType::LOGICAL;
    case TypeCode::Char: return ArrayType::CHAR;
    case TypeCode::SByte: return ArrayType::INT8;
    case TypeCode::Byte: return ArrayType::UINT8;
    case TypeCode::Int16: return ArrayType::INT16;
    case TypeCode::UInt16: return ArrayType::UINT16;
    case TypeCode::Int32: return ArrayType::INT32;
    case TypeCode::UInt32: return ArrayType::UINT32;
    case TypeCode::Int64: return ArrayType::INT64;
    case TypeCode::UInt64: return ArrayType::UINT64;
    case TypeCode::Single: return ArrayType::SINGLE;
    case TypeCode::Double: return ArrayType::DOUBLE;
    default: return ArrayType::UNKNOWN;
    }
}

// Values kept by the record's handle travel as a handle object of one of these classes.
const char* handle_class(int32_t typeCode)
{
    switch (typeCode) {
    case TypeCode::Object: return "System.Object";
    case TypeCode::Decimal: return "System.Decimal";
    case TypeCode::DateTime: return "System.DateTime";
    default: return nullptr;
    }
}

const char* const HandleProperty = "Handle";

}  // namespace

extern "C" {

ArrayHandle* getMxArrayFromObject(ManagedObjectInfo* info, ErrorCallback callback)
{
    const int32_t typeCode = info->ObjTypeCode;
    const ArrayType type = scalar_type(typeCode);
    if (type != ArrayType::UNKNOWN) {
        Array scalar = make_array(type, {1, 1});
        std::memcpy(scalar.pod.data(), &info->Bytes, scalar.pod.size());
        return new_handle(std::move(scalar));
    }
    if (typeCode == TypeCode::DBNull) {
        return new_handle(Array());
    }
    if (typeCode == TypeCode::String) {
        auto text = reinterpret_cast<const char16_t*>(info->Bytes);
        return new_handle(make_char_row(std::u16string(text, info->NumelIfArrayOrString)));
    }
    if (const char* className = handle_class(typeCode)) {
        auto object = std::make_shared<stub::Object>(stub::Object{className, true, {}});
        Array handle = make_array(ArrayType::UINT64, {1, 1});
        std::memcpy(handle.pod.data(), &info->Bytes, sizeof info->Bytes);
        object->properties.emplace(HandleProperty, std::move(handle));
        Array array = make_array(ArrayType::HANDLE_OBJECT_REF, {1, 1});
        array.objects[0] = object;
        return new_handle(std::move(array));
    }
    callback(typeCode == TypeCode::Empty ? "Conversion of a null .NET value to a MIDELOR array is not supported."
                               : "Conversion of this .NET type code to a MIDELOR array is not supported.");
    return nullptr;
}

void getObjectFromMxArray(ArrayHandle* mxArray, ManagedObjectInfo* info, ErrorCallback callback)
{
    const Array& array = *mxArray->array;
    if (array.type == ArrayType::DOUBLE && array.numel() == 0) {
        info->ObjTypeCode = TypeCode::DBNull;
        return;
    }
    if (array.type == ArrayType::CHAR && array.numel() != 1) {
        std::u16string text = char_text(array);
        auto buffer = static_cast<char16_t*>(std::malloc((text.size() + 1) * sizeof(char16_t)));
        std::memcpy(buffer, text.c_str(), (text.size() + 1) * sizeof(char16_t));
        info->ObjTypeCode = TypeCode::String;
        info->NumelIfArrayOrString = text.size();
        info->Bytes = reinterpret_cast<int64_t>(buffer);
        return;
    }
    if (array.numel() == 1 && is_pod(array.type)) {
        for (int32_t typeCode = TypeCode::Boolean; typeCode <= TypeCode::Double; ++typeCode) {
            if (scalar_type(typeCode) == array.type) {
                info->ObjTypeCode = typeCode;
                std::memcpy(&info->Bytes, element_data(array, 0), element_size(array.type));
                return;
            }
        }
    }
    if (array.type == ArrayType::HANDLE_OBJECT_REF && array.numel() == 1) {
        const auto& object = *array.objects[0];
        for (int32_t typeCode : {TypeCode::Object, TypeCode::Decimal, TypeCode::DateTime}) {
            if (object.className == handle_class(typeCode)) {
                info->ObjTypeCode = typeCode;
                std::memcpy(&info->Bytes, object.properties.at(HandleProperty).pod.data(), sizeof info->Bytes);
                return;
            }
        }
    }
    callback("Conversion of this MIDELOR array to a .NET value is not supported.");
}

}  // extern "C"
