// Stand-in for the engine's native data-array library (libMidelorDataArray): a small working
// replacement with only the C entry points that the C# in MathWorks.MIDELOR reaches. Written
// from those callers; it is not the maker's library.
#include "dataarray.hpp"

#include <algorithm>
#include <cstdlib>
#include <cstring>
#include <new>

namespace stub {

bool is_object(ArrayType type)
{
    return type == ArrayType::OBJECT || type == ArrayType::VALUE_OBJECT || type == ArrayType::HANDLE_OBJECT_REF;
}

size_t element_size(ArrayType type)
{
    switch (type) {
    case ArrayType::LOGICAL: case ArrayType::INT8: case ArrayType::UINT8: return 1;
    case ArrayType::CHAR: case ArrayType::INT16: case ArrayType::UINT16: case ArrayType::COMPLEX_INT8:
    case ArrayType::COMPLEX_UINT8: return 2;
    case ArrayType::SINGLE: case ArrayType::INT32: case ArrayType::UINT32: case ArrayType::COMPLEX_INT16:
    case ArrayType::COMPLEX_UINT16: return 4;
    case ArrayType::DOUBLE: case ArrayType::INT64: case ArrayType::UINT64: case ArrayType::COMPLEX_SINGLE:
    case ArrayType::COMPLEX_INT32: case ArrayType::COMPLEX_UINT32: return 8;
    case ArrayType::COMPLEX_DOUBLE: case ArrayType::COMPLEX_INT64: case ArrayType::COMPLEX_UINT64: return 16;
    default: return 0;
    }
}

bool is_pod(ArrayType type) { return element_size(type) != 0; }

uint64_t Array::numel() const
{
    uint64_t n = 1;
    for (auto d : dims) n *= d;
    return n;
}

// Value objects are copied with the array that holds them; handle objects stay shared.
static void detach_value_objects(Array& array)
{
    for (auto& cell : array.cells) detach_value_objects(cell);
    for (auto& value : array.values) detach_value_objects(value);
    if (array.type != ArrayType::VALUE_OBJECT) return;
    for (auto& object : array.objects) {
        if (!object) continue;
        object = std::make_shared<Object>(*object);
        for (auto& property : object->properties) detach_value_objects(property.second);
    }
}

Array Array::clone() const
{
    Array copy = *this;
    detach_value_objects(copy);
    return copy;
}

Array make_array(ArrayType type, std::vector<uint64_t> dims)
{
    while (dims.size() < 2) dims.push_back(1);
    while (dims.size() > 2 && dims.back() == 1) dims.pop_back();
    Array array;
    array.type = type;
    array.dims = dims;
    const uint64_t n = array.numel();
    if (is_pod(type)) {
        array.pod.assign(n * element_size(type), 0);
    } else if (type == ArrayType::MIDELOR_STRING) {
        array.strings.assign(n, std::u16string());
    } else if (type == ArrayType::CELL) {
        array.cells.assign(n, Array());
    } else if (type == ArrayType::ENUM) {
        array.enums.assign(n, std::string());
    } else if (is_object(type)) {
        array.objects.assign(n, nullptr);
    } else if (type != ArrayType::STRUCT) {
        throw Failure{FeatureNotSupported};
    }
    return array;
}

Array make_array(ArrayType type, const uint64_t* dims, uint64_t numDims)
{
    return make_array(type, std::vector<uint64_t>(dims, dims + numDims));
}

Array make_char_row(const std::u16string& text)
{
    Array array = make_array(ArrayType::CHAR, {1, text.size()});
    std::memcpy(array.pod.data(), text.data(), text.size() * sizeof(char16_t));
    return array;
}

Array make_double(double value)
{
    Array array = make_array(ArrayType::DOUBLE, {1, 1});
    std::memcpy(array.pod.data(), &value, sizeof value);
    return array;
}

Array make_struct(std::vector<uint64_t> dims, std::vector<std::string> fields)
{
    for (size_t i = 0; i < fields.size(); ++i) {
        if (std::find(fields.begin(), fields.begin() + i, fields[i]) != fields.begin() + i) {
            throw Failure{DuplicateFieldNameInStructArray};
        }
    }
    Array array = make_array(ArrayType::STRUCT, std::move(dims));
    array.fields = std::move(fields);
    array.values.assign(array.numel() * array.fields.size(), Array());
    return array;
}

uint64_t physical_index(const Array& array, uint64_t linearIndex)
{
    if (array.layout != MemoryLayout::RowMajor) return linearIndex;
    uint64_t offset = 0, stride = 1;
    std::vector<uint64_t> subscripts(array.dims.size());
    for (size_t d = 0; d < array.dims.size(); ++d) {
        subscripts[d] = linearIndex % array.dims[d];
        linearIndex /= array.dims[d];
    }
    for (size_t d = array.dims.size(); d-- > 0;) {
        offset += subscripts[d] * stride;
        stride *= array.dims[d];
    }
    return offset;
}

const unsigned char* element_data(const Array& array, uint64_t linearIndex)
{
    return array.pod.data() + physical_index(array, linearIndex) * element_size(array.type);
}

uint64_t linear_index(const Array& array, const std::vector<uint64_t>& subscripts)
{
    // The last subscript spans all the dimensions from its own on, as one subscript spans all.
    uint64_t index = 0, stride = 1;
    for (size_t i = 0; i < subscripts.size(); ++i) {
        uint64_t extent = 1;
        if (i + 1 < subscripts.size()) {
            extent = i < array.dims.size() ? array.dims[i] : 1;
        } else {
            for (size_t d = i; d < array.dims.size(); ++d) extent *= array.dims[d];
        }
        if (subscripts[i] >= extent) throw Failure{InvalidArrayIndex};
        index += subscripts[i] * stride;
        stride *= extent;
    }
    return index;
}

Array& field(Array& structArray, uint64_t element, const std::string& name)
{
    if (structArray.type != ArrayType::STRUCT) throw Failure{InvalidArrayType};
    auto it = std::find(structArray.fields.begin(), structArray.fields.end(), name);
    if (it == structArray.fields.end()) throw Failure{InvalidFieldName};
    return structArray.values[element * structArray.fields.size() + (it - structArray.fields.begin())];
}

std::u16string char_text(const Array& charArray)
{
    if (charArray.type != ArrayType::CHAR) throw Failure{InvalidArrayType};
    std::u16string text(charArray.numel(), u'\0');
    for (uint64_t i = 0; i < text.size(); ++i) std::memcpy(&text[i], element_data(charArray, i), sizeof(char16_t));
    return text;
}

ArrayHandle* new_handle(Array array)
{
    return new ArrayHandle{std::make_shared<Array>(std::move(array))};
}

}  // namespace stub

using namespace stub;

namespace {

struct Factory {};

struct NameList {
    std::vector<std::string> names;
};

// An element of an array (subscripts added one at a time), or a whole field or property value
// (no subscripts). The anchor keeps the array or object that holds the target alive.
struct Reference {
    std::shared_ptr<void> anchor;
    Array* target;
    std::vector<uint64_t> subscripts;
};

struct Iterator {
    std::shared_ptr<void> anchor;
    const Array* array;
    uint64_t position;
};

struct FieldIterator {
    std::shared_ptr<void> anchor;
    const Array* array;
    size_t position;
};

struct FieldId {
    std::string name;
};

template <class F>
int guard(F f)
{
    try {
        f();
        return NO_EXCEPTION;
    } catch (const Failure& failure) {
        return failure.code;
    } catch (const std::bad_alloc&) {
        return 19;  // OutOfMemory
    } catch (...) {
        return 20;  // SystemError
    }
}

std::shared_ptr<Object> stored(const std::shared_ptr<Object>& object)
{
    return object->isHandle ? object : std::make_shared<Object>(*object);
}

ArrayType object_array_type(const Object& object)
{
    return object.isHandle ? ArrayType::HANDLE_OBJECT_REF : ArrayType::VALUE_OBJECT;
}

// The element that a reference points at; a whole-value reference stands for its only element.
std::pair<Array*, uint64_t> element(const Reference& reference)
{
    if (reference.subscripts.empty()) {
        if (reference.target->numel() != 1) throw Failure{InvalidArrayIndex};
        return {reference.target, 0};
    }
    return {reference.target, linear_index(*reference.target, reference.subscripts)};
}

// The array that a reference reads as a whole: its target, or the array in a cell element.
Array* value_of(const Reference& reference)
{
    if (reference.subscripts.empty()) return reference.target;
    if (reference.target->type == ArrayType::CELL) {
        return &reference.target->cells[linear_index(*reference.target, reference.subscripts)];
    }
    return nullptr;
}

std::string ansi(const char* text, uint64_t length)
{
    return std::string(text, strnlen(text, length));
}

}  // namespace

extern "C" {

// factory

int array_factory_create_v2(Factory** factory)
{
    return guard([&] { *factory = new Factory(); });
}

void array_factory_destroy_impl(Factory* factory) { delete factory; }

int create_array_with_dims(Factory*, ArrayType type, const uint64_t* dims, uint64_t numDims, ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] { *array = new_handle(make_array(type, dims, numDims)); });
}

int create_scalar_array(Factory*, ArrayType type, const void* data, ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        Array scalar = make_array(type, {1, 1});
        if (!is_pod(type)) throw Failure{InvalidArrayType};
        std::memcpy(scalar.pod.data(), data, scalar.pod.size());
        *array = new_handle(std::move(scalar));
    });
}

int create_scalar_string(Factory*, const char16_t* data, uint64_t length, ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        Array scalar = make_array(ArrayType::MIDELOR_STRING, {1, 1});
        scalar.strings[0] = std::u16string(data, length);
        *array = new_handle(std::move(scalar));
    });
}

int create_scalar_missing_string(Factory*, ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        Array scalar = make_array(ArrayType::MIDELOR_STRING, {1, 1});
        scalar.strings[0] = std::nullopt;
        *array = new_handle(std::move(scalar));
    });
}

static void free_buffer(void* buffer) { std::free(buffer); }

int create_buffer(Factory*, void** buffer, void** deleter, ArrayType type, uint64_t numel)
{
    *buffer = nullptr;
    return guard([&] {
        if (!is_pod(type)) throw Failure{InvalidArrayType};
        *buffer = std::calloc(std::max<uint64_t>(numel, 1), element_size(type));
        if (!*buffer) throw std::bad_alloc();
        *deleter = reinterpret_cast<void*>(&free_buffer);
    });
}

// The array takes the buffer's data in the given layout and frees the buffer with its deleter.
int create_array_from_buffer_v2(Factory*, ArrayType type, const uint64_t* dims, uint64_t numDims, void* buffer,
                                void (*deleter)(void*), ArrayHandle** array, MemoryLayout layout)
{
    *array = nullptr;
    return guard([&] {
        Array result = make_array(type, dims, numDims);
        if (!is_pod(type)) throw Failure{InvalidArrayType};
        std::memcpy(result.pod.data(), buffer, result.pod.size());
        result.layout = layout == MemoryLayout::RowMajor ? MemoryLayout::RowMajor : MemoryLayout::ColumnMajor;
        deleter(buffer);
        *array = new_handle(std::move(result));
    });
}

int create_scalar_object(Factory*, ObjectHandle* object, ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        Array scalar = make_array(object_array_type(*object->object), {1, 1});
        scalar.objects[0] = stored(object->object);
        *array = new_handle(std::move(scalar));
    });
}

int create_struct_array(Factory*, const uint64_t* dims, uint64_t numDims, NameList* names, ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        *array = new_handle(make_struct(std::vector<uint64_t>(dims, dims + numDims), names->names));
    });
}

NameList* create_names(uint64_t count)
{
    auto names = new NameList();
    names->names.reserve(count);
    return names;
}

void add_name(NameList* names, const char* name, uint64_t length) { names->names.push_back(ansi(name, length)); }

void names_destroy_impl(NameList* names) { delete names; }

int create_enum_array_with_enums(Factory*, const uint64_t* dims, uint64_t numDims, const char* className,
                                 uint64_t classNameLength, NameList* names, ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        Array result = make_array(ArrayType::ENUM, dims, numDims);
        if (names->names.size() != result.numel()) throw Failure{Error(14)};  // WrongNumberOfEnumsSupplied
        result.className = ansi(className, classNameLength);
        result.enums = names->names;
        *array = new_handle(std::move(result));
    });
}

int create_object_array_with_obj(Factory*, const uint64_t* dims, uint64_t numDims, ObjectHandle* object,
                                 ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        Array result = make_array(object_array_type(*object->object), dims, numDims);
        for (auto& slot : result.objects) slot = stored(object->object);
        *array = new_handle(std::move(result));
    });
}

// Value objects of that class with no properties yet.
int create_object_array_with_class_name(Factory*, const uint64_t* dims, uint64_t numDims, const char* className,
                                        ArrayHandle** array)
{
    *array = nullptr;
    return guard([&] {
        Array result = make_array(ArrayType::VALUE_OBJECT, dims, numDims);
        for (auto& slot : result.objects) slot = std::make_shared<Object>(Object{className, false, {}});
        *array = new_handle(std::move(result));
    });
}

// arrays and iterators

void array_destroy_impl(ArrayHandle* array) { delete array; }

int array_get_type(ArrayHandle* array, ArrayType* type)
{
    *type = array->array->type;
    return NO_EXCEPTION;
}

int array_get_memory_layout(ArrayHandle* array, MemoryLayout* layout)
{
    *layout = array->array->layout;
    return NO_EXCEPTION;
}

bool array_is_empty(ArrayHandle* array) { return array->array->numel() == 0; }

uint64_t array_get_number_of_elements(ArrayHandle* array) { return array->array->numel(); }

void array_get_dimensions(ArrayHandle* array, uint64_t* numDims, const uint64_t** dims)
{
    *numDims = array->array->dims.size();
    *dims = array->array->dims.data();
}

int array_create_reference(ArrayHandle* array, uint64_t index, Reference** reference)
{
    *reference = nullptr;
    return guard([&] {
        if (index >= array->array->numel()) throw Failure{InvalidArrayIndex};
        *reference = new Reference{array->array, array->array.get(), {index}};
    });
}

Iterator* typed_array_begin_v2(ArrayHandle* array, bool)
{
    return new Iterator{array->array, array->array.get(), 0};
}

void typed_iterator_get_pod_value(Iterator* iterator, const void** value)
{
    const Array& array = *iterator->array;
    *value = is_pod(array.type) ? array.pod.data() + iterator->position * element_size(array.type) : nullptr;
}

void typed_iterator_destroy_impl(Iterator* iterator) { delete iterator; }

int struct_array_get_num_fields(ArrayHandle* array) { return static_cast<int>(array->array->fields.size()); }

FieldIterator* struct_array_begin_id(ArrayHandle* array)
{
    return new FieldIterator{array->array, array->array.get(), 0};
}

void forward_iterator_get_ref(FieldIterator* iterator, FieldId** fieldId)
{
    *fieldId = new FieldId{iterator->array->fields.at(iterator->position)};
}

void forward_iterator_plus_plus(FieldIterator* iterator) { ++iterator->position; }

void forward_iterator_destroy_impl(FieldIterator* iterator) { delete iterator; }

void field_id_get_string(FieldId* fieldId, const char** name, uint64_t* length)
{
    *name = fieldId->name.data();
    *length = fieldId->name.size();
}

void field_id_destroy_impl(FieldId* fieldId) { delete fieldId; }

// references

void reference_destroy_impl(Reference* reference) { delete reference; }

int reference_add_index(Reference* reference, uint64_t index)
{
    reference->subscripts.push_back(index);
    return NO_EXCEPTION;
}

// A cell element has the type of the array inside it.
int array_reference_get_type(Reference* reference, ArrayType* type)
{
    return guard([&] {
        Array* value = value_of(*reference);
        *type = value ? value->type : element(*reference).first->type;
    });
}

void array_reference_shared_copy(Reference* reference, ArrayHandle** array)
{
    *array = nullptr;
    guard([&] {
        if (Array* value = value_of(*reference)) *array = new_handle(value->clone());
    });
}

Iterator* array_reference_begin_v2(Reference* reference, bool)
{
    Iterator* iterator = nullptr;
    guard([&] {
        if (Array* value = value_of(*reference)) {
            iterator = new Iterator{reference->anchor, value, 0};
        } else {
            auto [array, index] = element(*reference);
            iterator = new Iterator{reference->anchor, array, physical_index(*array, index)};
        }
    });
    return iterator;
}

int reference_get_pod_value(Reference* reference, const void** value)
{
    *value = nullptr;
    return guard([&] {
        Array* whole = value_of(*reference);
        const Array& array = whole ? *whole : *element(*reference).first;
        if (!is_pod(array.type)) throw Failure{InvalidArrayType};
        *value = whole ? array.pod.data() : element_data(array, element(*reference).second);
    });
}

// A whole field or property value is replaced; a cell element gets the array as its content.
int reference_set_reference_value(Reference* reference, ArrayHandle* value)
{
    return guard([&] {
        if (reference->subscripts.empty()) {
            *reference->target = value->array->clone();
        } else if (reference->target->type == ArrayType::CELL) {
            *value_of(*reference) = value->array->clone();
        } else {
            throw Failure{InvalidArrayType};
        }
    });
}

static int set_string(Reference* reference, std::optional<std::u16string> text)
{
    return guard([&] {
        if (reference->subscripts.empty() && reference->target->type != ArrayType::MIDELOR_STRING) {
            *reference->target = make_array(ArrayType::MIDELOR_STRING, {1, 1});
        }
        auto [array, index] = element(*reference);
        if (array->type != ArrayType::MIDELOR_STRING) throw Failure{InvalidArrayType};
        array->strings[index] = std::move(text);
    });
}

int reference_set_char16_string(Reference* reference, const char16_t* text, uint64_t length)
{
    return set_string(reference, std::u16string(text, length));
}

int reference_set_missing_char16_string(Reference* reference) { return set_string(reference, std::nullopt); }

// A missing string gives a null pointer.
int string_get_value_v2(Reference* reference, const char16_t** text, uint64_t* length)
{
    *text = nullptr;
    *length = 0;
    return guard([&] {
        auto [array, index] = element(*reference);
        if (array->type != ArrayType::MIDELOR_STRING) throw Failure{InvalidArrayType};
        if (const auto& value = array->strings[index]) {
            *text = value->data();
            *length = value->size();
        }
    });
}

int char_array_ref_get_string(Reference* reference, const char16_t** text, uint64_t* length)
{
    static const char16_t empty[1] = {0};
    *text = nullptr;
    *length = 0;
    return guard([&] {
        Array* value = value_of(*reference);
        if (!value || value->type != ArrayType::CHAR) throw Failure{InvalidArrayType};
        *text = value->pod.empty() ? empty : reinterpret_cast<const char16_t*>(value->pod.data());
        *length = value->numel();
    });
}

int struct_get_field_copy(Reference* reference, const char* name, uint64_t length, ArrayHandle** copy)
{
    *copy = nullptr;
    return guard([&] {
        auto [array, index] = element(*reference);
        *copy = new_handle(field(*array, index, ansi(name, length)).clone());
    });
}

int struct_reference_get_ref(Reference* reference, const char* name, uint64_t length, bool, Reference** fieldRef)
{
    *fieldRef = nullptr;
    return guard([&] {
        auto [array, index] = element(*reference);
        *fieldRef = new Reference{reference->anchor, &field(*array, index, ansi(name, length)), {}};
    });
}

// The object itself, not a copy, so that writing its properties changes the array it came from.
int object_shared_copy(Reference* reference, ObjectHandle** object, char*)
{
    *object = nullptr;
    return guard([&] {
        auto [array, index] = element(*reference);
        if (!is_object(array->type) || !array->objects[index]) throw Failure{InvalidArrayType};
        *object = new ObjectHandle{array->objects[index]};
    });
}

int reference_set_reference_object(Reference* reference, ObjectHandle* object, char*)
{
    return guard([&] {
        auto [array, index] = element(*reference);
        if (!is_object(array->type)) throw Failure{InvalidArrayType};
        array->objects[index] = stored(object->object);
    });
}

int enum_get_value(Reference* reference, const char** name, uint64_t* length)
{
    *name = nullptr;
    *length = 0;
    return guard([&] {
        auto [array, index] = element(*reference);
        if (array->type != ArrayType::ENUM) throw Failure{InvalidArrayType};
        *name = array->enums[index].data();
        *length = array->enums[index].size();
    });
}

void enum_array_get_value(Reference* reference, const char** name, uint64_t* length)
{
    enum_get_value(reference, name, length);
}

// objects

int object_get_writeable_property(ObjectHandle* object, const char* name, uint8_t addIfMissing, Reference** property)
{
    *property = nullptr;
    return guard([&] {
        auto& properties = object->object->properties;
        auto it = properties.find(name);
        if (it == properties.end()) {
            if (!addIfMissing) throw Failure{InvalidFieldName};
            it = properties.emplace(name, Array()).first;
        }
        *property = new Reference{object->object, &it->second, {}};
    });
}

void object_destroy_impl(ObjectHandle* object) { delete object; }

}  // extern "C"
