// Stand-in for the engine's runtime (libMidelorCppSharedLib26_1): a plain replacement that lets the
// project's code run. The engine itself is not rebuilt: this library opens sessions and runtimes
// and runs, one call at a time on a worker thread per runtime, only the functions in functions()
// below (plus, deal, disp, warning, error, pause, Counter, increment and the property helpers that
// MIDELORObject calls). Written from the C# callers in MathWorks.MIDELOR.Runtime and
// MathWorks.MIDELOR; it is not the maker's library.
#include "dataarray.hpp"

#include <algorithm>
#include <chrono>
#include <condition_variable>
#include <cstdio>
#include <cstring>
#include <deque>
#include <mutex>
#include <thread>

using namespace stub;

namespace {

// Numbered as MathWorks.MIDELOR.Types.EngineExceptionType.
enum EngineExceptionType : int { CANCELLED = 0, INTERRUPTED, EXECUTION, SYNTAX, OTHER, STOPPED };

// The FevalTaskBuilder callbacks; their bool is marshalled as one byte.
using SuccessFn = void (*)(void* p, uint64_t nlhs, bool scalar, ArrayHandle** plhs);
using ExceptionFn = void (*)(void* p, uint64_t nlhs, bool scalar, int type, void* message);
using WriteFn = void (*)(void* token, const char16_t* text, uint64_t length);
using DeleteFn = void (*)(void* token);

// An execution error as error() raises it; the stack is an Nx1 struct of File, Name and Line.
struct EngineError {
    std::u16string identifier, message;
    Array stack = make_struct({0, 1}, {"File", "Name", "Line"});
};

// The call was cancelled, or its runtime stopped.
struct Interrupted {
    EngineExceptionType type;
};

std::u16string u16(const std::string& text) { return std::u16string(text.begin(), text.end()); }

std::string narrow(const std::u16string& text)
{
    std::string result;
    for (char16_t c : text) result += c < 128 ? char(c) : '?';
    return result;
}

[[noreturn]] void raise(const std::string& identifier, const std::string& message)
{
    throw EngineError{u16(identifier), u16(message)};
}

struct Task {
    std::string function;
    uint64_t nargout = 0;
    std::vector<Array> args;  // copies: .NET may release its arrays once feval returns
    SuccessFn success;
    ExceptionFn exception;
    void *p, *output, *error;
    WriteFn writer;
    DeleteFn deleter;

    std::mutex mutex;
    std::condition_variable wake;
    bool finished = false, cancelled = false, stopped = false;

    void write(void* token, const std::u16string& text) const
    {
        if (!text.empty()) writer(token, text.data(), text.size());
    }

    // Waits that long, or less when the call is cancelled or its runtime stops.
    void pause(double seconds)
    {
        using namespace std::chrono;
        seconds = std::clamp(seconds == seconds ? seconds : 0.0, 0.0, 1e7);
        std::unique_lock<std::mutex> lock(mutex);
        wake.wait_for(lock, duration_cast<steady_clock::duration>(duration<double>(seconds)),
                      [&] { return cancelled || stopped; });
        if (cancelled) throw Interrupted{CANCELLED};
        if (stopped) throw Interrupted{STOPPED};
    }
};

// One runtime: its queue of calls and the call that runs.
struct Runtime {
    std::mutex mutex;
    std::condition_variable wake;
    std::deque<std::shared_ptr<Task>> queue;
    std::shared_ptr<Task> current;
    bool stopping = false;
};

// Never destroyed, so that workers still running at exit find it intact.
struct State {
    std::mutex mutex;
    int sessions = 0;
    uint64_t last = 0;
    std::map<uint64_t, std::shared_ptr<Runtime>> runtimes;
};

State& state()
{
    static State* s = new State();
    return *s;
}

// --- reading the arguments

void nargin(const std::vector<Array>& in, size_t least, size_t most)
{
    if (in.size() < least) raise("MIDELOR:minrhs", "Not enough input arguments.");
    if (in.size() > most) raise("MIDELOR:TooManyInputs", "Too many input arguments.");
}

double number(const Array& array, uint64_t index)
{
    const unsigned char* data = element_data(array, index);
    auto get = [data](auto value) {
        std::memcpy(&value, data, sizeof value);
        return double(value);
    };
    switch (array.type) {
    case ArrayType::DOUBLE: return get(double());
    case ArrayType::SINGLE: return get(float());
    case ArrayType::INT8: return get(int8_t());
    case ArrayType::UINT8: case ArrayType::LOGICAL: return get(uint8_t());
    case ArrayType::INT16: return get(int16_t());
    case ArrayType::UINT16: return get(uint16_t());
    case ArrayType::INT32: return get(int32_t());
    case ArrayType::UINT32: return get(uint32_t());
    case ArrayType::INT64: return get(int64_t());
    case ArrayType::UINT64: return get(uint64_t());
    default: raise("MIDELOR:expectedNumeric", "Expected a real numeric value.");
    }
}

double scalar(const Array& array, const std::string& what)
{
    if (array.numel() != 1) raise("MIDELOR:expectedScalar", what + " must be a numeric scalar.");
    return number(array, 0);
}

// A char array or a string scalar.
std::u16string text_of(const Array& array)
{
    if (array.type == ArrayType::CHAR) return char_text(array);
    if (array.type == ArrayType::MIDELOR_STRING && array.numel() == 1 && array.strings[0]) return *array.strings[0];
    raise("MIDELOR:expectedText", "Expected a char row or a string scalar.");
}

bool has_field(const Array& array, const std::string& name)
{
    return array.type == ArrayType::STRUCT && std::find(array.fields.begin(), array.fields.end(), name) != array.fields.end();
}

Object& object_of(const Array& array)
{
    if (!is_object(array.type) || array.numel() != 1 || !array.objects[0]) {
        raise("MIDELOR:expectedObject", "Expected a scalar object.");
    }
    return *array.objects[0];
}

Array& property(Object& object, const std::string& name)
{
    auto it = object.properties.find(name);
    if (it == object.properties.end()) {
        raise("MIDELOR:noSuchProperty", "Unrecognized property '" + name + "' for class '" + object.className + "'.");
    }
    return it->second;
}

// --- the functions: each gets the arguments and the number of outputs to give

using Outputs = std::vector<Array>;

Outputs plus(Task&, std::vector<Array>& in, uint64_t)
{
    nargin(in, 2, 2);
    const Array &a = in[0], &b = in[1];
    if (a.type != ArrayType::DOUBLE || b.type != ArrayType::DOUBLE) {
        raise("MIDELOR:plus:unsupportedType", "Only real double arrays can be added.");
    }
    const bool aScalar = a.numel() == 1, bScalar = b.numel() == 1;
    if (!aScalar && !bScalar && a.dims != b.dims) {
        raise("MIDELOR:sizeDimensionsMustMatch", "Arrays have incompatible sizes for this operation.");
    }
    Array sum = make_array(ArrayType::DOUBLE, aScalar ? b.dims : a.dims);  // column-major
    for (uint64_t i = 0; i < sum.numel(); ++i) {
        const double value = number(a, aScalar ? 0 : i) + number(b, bScalar ? 0 : i);
        std::memcpy(sum.pod.data() + i * sizeof value, &value, sizeof value);
    }
    return {std::move(sum)};
}

Outputs deal(Task&, std::vector<Array>& in, uint64_t nout)
{
    nargin(in, 1, SIZE_MAX);
    if (in.size() == 1) {
        Outputs out;
        for (uint64_t i = 0; i < nout; ++i) out.push_back(in[0].clone());
        return out;
    }
    if (in.size() != nout) {
        raise("MIDELOR:deal:narginNargoutMismatch", "The number of outputs should match the number of inputs.");
    }
    return std::move(in);
}

Outputs disp(Task& task, std::vector<Array>& in, uint64_t)
{
    nargin(in, 1, 1);
    const Array& x = in[0];
    std::u16string text;
    if (x.type == ArrayType::DOUBLE) {
        const uint64_t rows = x.dims[0], columns = rows ? x.numel() / rows : 0;
        for (uint64_t r = 0; r < rows && columns; ++r) {
            for (uint64_t c = 0; c < columns; ++c) {
                char number_text[32];
                std::snprintf(number_text, sizeof number_text, c ? " %.15g" : "%.15g", number(x, r + c * rows));
                text += u16(number_text);
            }
            text += u"\n";
        }
    } else if (x.type == ArrayType::CHAR || x.type == ArrayType::MIDELOR_STRING) {
        text = text_of(x) + u"\n";
    } else {
        raise("MIDELOR:disp:unsupportedType", "Only char, string and double values can be displayed.");
    }
    task.write(task.output, text);
    return {};
}

Outputs warning(Task& task, std::vector<Array>& in, uint64_t)
{
    nargin(in, 1, 1);
    task.write(task.error, u"Warning: " + text_of(in[0]) + u"\n");
    return {};
}

Outputs error(Task&, std::vector<Array>& in, uint64_t)
{
    nargin(in, 1, 2);
    if (in.size() == 2) throw EngineError{text_of(in[0]), text_of(in[1])};
    if (in[0].type != ArrayType::STRUCT) throw EngineError{u"", text_of(in[0])};

    // error(s): identifier, message and stack, read as char or string, Line as any number.
    Array& s = in[0];
    if (s.numel() != 1) raise("MIDELOR:error:expectedScalarStruct", "The error struct must be scalar.");
    auto text = [](Array& array, uint64_t element, const char* name) {
        return has_field(array, name) ? text_of(field(array, element, name)) : std::u16string();
    };
    EngineError e{text(s, 0, "identifier"), text(s, 0, "message")};
    if (has_field(s, "stack") && field(s, 0, "stack").type == ArrayType::STRUCT) {
        Array& stack = field(s, 0, "stack");
        e.stack = make_struct({stack.numel(), 1}, {"File", "Name", "Line"});
        for (uint64_t i = 0; i < stack.numel(); ++i) {
            field(e.stack, i, "File") = make_char_row(text(stack, i, "File"));
            field(e.stack, i, "Name") = make_char_row(text(stack, i, "Name"));
            field(e.stack, i, "Line") = make_double(has_field(stack, "Line") ? scalar(field(stack, i, "Line"), "Line") : 0);
        }
    }
    throw e;
}

Outputs pause(Task& task, std::vector<Array>& in, uint64_t)
{
    nargin(in, 1, 1);
    task.pause(scalar(in[0], "The pause time"));
    return {};
}

Outputs counter(Task&, std::vector<Array>& in, uint64_t)
{
    nargin(in, 0, 1);
    auto object = std::make_shared<Object>(
        Object{"Counter", true, {{"Count", make_double(in.empty() ? 0 : scalar(in[0], "The start"))}}});
    Array array = make_array(ArrayType::HANDLE_OBJECT_REF, {1, 1});
    array.objects[0] = object;
    return {std::move(array)};
}

// The object is shared with every array that holds it, so the new Count shows in all of them.
Outputs increment(Task&, std::vector<Array>& in, uint64_t)
{
    nargin(in, 1, 2);
    Array& count = property(object_of(in[0]), "Count");
    const double value = scalar(count, "Count") + (in.size() > 1 ? scalar(in[1], "The step") : 1);
    count = make_double(value);
    return {make_double(value)};
}

Outputs get_property(Task&, std::vector<Array>& in, uint64_t)
{
    nargin(in, 2, 2);
    return {property(object_of(in[0]), narrow(text_of(in[1]))).clone()};
}

Outputs set_property(Task&, std::vector<Array>& in, uint64_t)
{
    nargin(in, 3, 3);
    property(object_of(in[0]), narrow(text_of(in[1]))) = std::move(in[2]);
    return {};
}

struct Function {
    int maxOutputs;  // -1: as many as asked, at least one
    Outputs (*body)(Task&, std::vector<Array>&, uint64_t);
};

const std::map<std::string, Function>& functions()
{
    static const std::map<std::string, Function> table{
        {"plus", {1, plus}}, {"deal", {-1, deal}}, {"disp", {0, disp}}, {"warning", {0, warning}},
        {"error", {0, error}}, {"pause", {0, pause}}, {"Counter", {1, counter}}, {"increment", {1, increment}},
        {"midelor.internal.engine.getProperty", {1, get_property}},
        {"midelor.internal.engine.setProperty", {0, set_property}},
    };
    return table;
}

Outputs call(Task& task)
{
    auto it = functions().find(task.function);
    if (it == functions().end()) {
        raise("MIDELOR:UndefinedFunction", "Unrecognized function or variable '" + task.function + "'.");
    }
    const int most = it->second.maxOutputs;
    if (most >= 0 && task.nargout > uint64_t(most)) raise("MIDELOR:TooManyOutputs", "Too many output arguments.");
    return it->second.body(task, task.args, most >= 0 ? most : std::max<uint64_t>(task.nargout, 1));
}

Array error_struct(EngineError e)
{
    Array s = make_struct({1, 1}, {"identifier", "message", "stack"});
    field(s, 0, "identifier") = make_char_row(e.identifier);
    field(s, 0, "message") = make_char_row(e.message);
    field(s, 0, "stack") = std::move(e.stack);
    return s;
}

// Runs the call, then reports it through exactly one of the two completion callbacks and last
// closes both streams; the builder may dispose itself in the second deleter.
void run(Task& task)
{
    Outputs outputs;
    int kind = -1;
    Array error;
    std::string message;
    try {
        {
            std::lock_guard<std::mutex> lock(task.mutex);
            if (task.cancelled || task.stopped) throw Interrupted{task.cancelled ? CANCELLED : STOPPED};
        }
        outputs = call(task);
    } catch (const EngineError& e) {
        kind = EXECUTION;
        error = error_struct(e);
    } catch (const Interrupted& interrupted) {
        kind = interrupted.type;
    } catch (const Failure& failure) {
        kind = EXECUTION;
        error = error_struct({u"MIDELOR:dataArray", u16("The data-array library failed with code " +
                                                        std::to_string(failure.code) + ".")});
    } catch (const std::exception& e) {
        kind = OTHER;
        message = e.what();
    }
    {
        std::lock_guard<std::mutex> lock(task.mutex);
        task.finished = true;
        if (task.cancelled) kind = CANCELLED;  // a cancel that was accepted wins
    }
    if (kind == CANCELLED) message = "The MIDELOR function call was cancelled.";
    if (kind == STOPPED) message = "The MIDELOR runtime has been terminated.";

    if (kind < 0) {
        std::vector<ArrayHandle*> plhs;
        for (auto& output : outputs) plhs.push_back(new_handle(std::move(output)));
        task.success(task.p, plhs.size(), false, plhs.data());
    } else if (kind == EXECUTION) {
        task.exception(task.p, task.nargout, false, kind, new_handle(std::move(error)));
    } else {
        task.exception(task.p, task.nargout, false, kind, const_cast<char*>(message.c_str()));
    }
    task.deleter(task.output);
    task.deleter(task.error);
}

void work(std::shared_ptr<Runtime> runtime)
{
    for (;;) {
        std::shared_ptr<Task> task;
        {
            std::unique_lock<std::mutex> lock(runtime->mutex);
            runtime->wake.wait(lock, [&] { return runtime->stopping || !runtime->queue.empty(); });
            if (runtime->queue.empty()) return;
            task = runtime->current = runtime->queue.front();
            runtime->queue.pop_front();
            if (runtime->stopping) task->stopped = true;
        }
        run(*task);
        task->args.clear();
        std::lock_guard<std::mutex> lock(runtime->mutex);
        runtime->current.reset();
    }
}

std::shared_ptr<Runtime> find_runtime(uint64_t handle)
{
    std::lock_guard<std::mutex> lock(state().mutex);
    auto it = state().runtimes.find(handle);
    return it == state().runtimes.end() ? nullptr : it->second;
}

const char16_t* const InvalidRuntime = u"Invalid MIDELOR runtime handle.";

}  // namespace

extern "C" {

// Any options (-nojvm, -outproc, others) are accepted; sessions are counted, and runtimes can be
// created while at least one is open.
void runtime_create_session_nothrow(const char16_t* const*, uint64_t, const char16_t** errorMsg)
{
    *errorMsg = nullptr;
    std::lock_guard<std::mutex> lock(state().mutex);
    ++state().sessions;
}

void runtime_terminate_session_nothrow(const char16_t** errorMsg)
{
    *errorMsg = nullptr;
    std::lock_guard<std::mutex> lock(state().mutex);
    if (state().sessions > 0) --state().sessions;
}

// The archive is not read: the functions are the ones that this stand-in knows.
uint64_t create_mvm_instance_nothrow(const char16_t*, const char16_t*, const char16_t** errorMsg)
{
    *errorMsg = nullptr;
    std::lock_guard<std::mutex> lock(state().mutex);
    if (state().sessions == 0) {
        *errorMsg = u"No MIDELOR session is open.";
        return 0;
    }
    auto runtime = std::make_shared<Runtime>();
    std::thread(work, runtime).detach();
    state().runtimes[++state().last] = runtime;
    return state().last;
}

// The call that runs and the queued ones end as STOPPED.
void terminate_mvm_instance_nothrow(uint64_t handle, const char16_t** errorMsg)
{
    *errorMsg = nullptr;
    std::shared_ptr<Runtime> runtime;
    {
        std::lock_guard<std::mutex> lock(state().mutex);
        auto it = state().runtimes.find(handle);
        if (it == state().runtimes.end()) {
            *errorMsg = InvalidRuntime;
            return;
        }
        runtime = it->second;
        state().runtimes.erase(it);
    }
    std::lock_guard<std::mutex> lock(runtime->mutex);
    runtime->stopping = true;
    if (runtime->current) {
        std::lock_guard<std::mutex> taskLock(runtime->current->mutex);
        runtime->current->stopped = true;
        runtime->current->wake.notify_all();
    }
    runtime->wake.notify_all();
}

// There are no figures.
void wait_for_figures_to_close_nothrow(uint64_t handle, const char16_t** errorMsg)
{
    *errorMsg = find_runtime(handle) ? nullptr : InvalidRuntime;
}

// Queues the call and returns its task handle at once: a heap shared_ptr to the task, so that the
// handle can be destroyed while the worker still holds the task.
uintptr_t cppsharedlib_feval_with_completion_nothrow(uint64_t handle, const char16_t* function, uint64_t nlhs, int32_t,
                                                     ArrayHandle* const* args, uint64_t nrhs, SuccessFn success,
                                                     ExceptionFn exception, void* p, void* output, void* error,
                                                     WriteFn writer, DeleteFn deleter, const char16_t** errorMsg)
{
    *errorMsg = nullptr;
    std::shared_ptr<Runtime> runtime = find_runtime(handle);
    if (!runtime) {
        *errorMsg = InvalidRuntime;
        return 0;
    }
    auto task = std::make_shared<Task>();
    task->function = narrow(function);
    task->nargout = nlhs;
    for (uint64_t i = 0; i < nrhs; ++i) task->args.push_back(args[i]->array->clone());
    task->success = success;
    task->exception = exception;
    task->p = p;
    task->output = output;
    task->error = error;
    task->writer = writer;
    task->deleter = deleter;
    {
        std::lock_guard<std::mutex> lock(runtime->mutex);
        if (runtime->stopping) {
            *errorMsg = InvalidRuntime;
            return 0;
        }
        runtime->queue.push_back(task);
    }
    runtime->wake.notify_all();
    return reinterpret_cast<uintptr_t>(new std::shared_ptr<Task>(task));
}

// Returns whether the call had not finished yet; a waiting call (pause) ends at once.
int32_t cppsharedlib_cancel_feval_with_completion(uintptr_t taskHandle, int32_t)
{
    if (!taskHandle) return 0;
    Task& task = **reinterpret_cast<std::shared_ptr<Task>*>(taskHandle);
    std::lock_guard<std::mutex> lock(task.mutex);
    if (task.finished) return 0;
    task.cancelled = true;
    task.wake.notify_all();
    return 1;
}

void cppsharedlib_destroy_task_handle(uintptr_t taskHandle)
{
    delete reinterpret_cast<std::shared_ptr<Task>*>(taskHandle);
}

}  // extern "C"
