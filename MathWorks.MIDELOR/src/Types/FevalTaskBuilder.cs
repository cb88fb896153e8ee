/*
 * Bridges one native feval call to a .NET task: the builder exposes four delegates that native
 * code calls back, and it completes its TaskCompletionSource from them. The success callback
 * yields the output handles, the exception callback turns an error into a cancellation or an
 * exception, and the write callback forwards text to the output or error writer chosen by a marker
 * pointer. A GCHandle keeps the builder alive until both writers have received a delete call,
 * after which the task handle is destroyed and the cancel registration removed. TaskHandle must be
 * assigned by the caller before cancellation or teardown can act on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;

namespace MathWorks.MIDELOR.Types
{
    internal class FevalTaskBuilder
    {
        /// <summary>
        /// These are marker values, not addresses: OutputPtr and ErrorPtr are passed back to the
        /// write and delete callbacks to say which writer is meant, and PtrToTextWriter treats any
        /// value other than OutputPtr as the error writer.
        /// </summary>
        public static readonly IntPtr ContextPtr = IntPtr.Zero;
        public static readonly IntPtr OutputPtr = new IntPtr(1);
        public static readonly IntPtr ErrorPtr = new IntPtr(2);
        /// <summary>
        /// Native-callable signatures, in which the bool parameter is marshalled as a one-byte
        /// value.
        /// </summary>
        public delegate void DelFevalSuccess(IntPtr ptr, ulong nlhs, [MarshalAs(UnmanagedType.I1)] bool scalar,
            IntPtr plhs);

        public delegate void DelFevalException(IntPtr ptr, ulong nlhs, [MarshalAs(UnmanagedType.I1)] bool scalar,
            EngineExceptionType exceptionType, IntPtr message);

        /// <summary>
        /// Called with a writer marker when native code is done with that writer.
        /// </summary>
        public delegate void DelDelete(IntPtr textWriterPtr);

        /// <summary>
        /// output points to outputLength UTF-16 characters and is read by count, not up to a
        /// terminator.
        /// </summary>
        public delegate void DelWrite(IntPtr textWriterPtr, IntPtr output, ulong outputLength);

        /// <summary>
        /// Set by the caller after construction; Cancel and Dispose pass it to the supplied
        /// delegates, and Dispose resets it to default.
        /// </summary>
        public TaskHandle TaskHandle;

        // Completion Source
        private readonly TaskCompletionSource<ArrayImplHandle[]> _taskSource;
        /// <summary>
        /// Does not pin, but keeps this object reachable while native code holds its callbacks;
        /// freed as the last step of Dispose.
        /// </summary>
        private readonly GCHandle _gcHandleToThis;

        /// <summary>
        /// When true, each chunk of text is written with WriteLine, so every callback ends with a
        /// line break.
        /// </summary>
        private readonly bool _appendNewline;

        private readonly CancellationToken _cancelToken;
        private readonly CancellationTokenRegistration _cancelTokenRegistration;

        private readonly TextWriter _output;
        private readonly TextWriter _error;
        private readonly Action<TaskHandle> _destroyTaskHandle;
        /// <summary>
        /// Called with the task handle and true on cancellation; its return value is kept in
        /// CancelWasReceived and decides how a later exception callback completes the task.
        /// </summary>
        private readonly Func<TaskHandle, bool, bool> _cancelFevalTask;

        public readonly DelFevalSuccess SuccessCallback;
        public readonly DelFevalException ExceptionCallback;
        public readonly DelWrite WriteCallback;
        public readonly DelDelete DeleteCallback;

        /// <summary>
        /// Field names read from the error struct and from each element of its stack array.
        /// </summary>
        private const string IdentifierString = "identifier";
        private const string MessageString = "message";
        private const string StackString = "stack";
        private const string FileString = "File";
        private const string NameString = "Name";
        private const string LineString = "Line";
        private const string CauseString = "Cause";

        private TextWriter PtrToTextWriter(IntPtr ptr)
        {
            return ptr == OutputPtr ? _output : _error;
        }

        /// <summary>
        /// Dispose runs only once both flags are set, so teardown waits for the second of the two
        /// writer deletions.
        /// </summary>
        private bool OutputDeleterWasInvoked = false;
        private bool ErrorDeleterWasInvoked = false;
        private bool CancelWasReceived = false;

        public Task<ArrayImplHandle[]> Task => _taskSource.Task;

        public FevalTaskBuilder(TextWriter output, TextWriter error, CancellationToken cancelToken,
            Action<TaskHandle> destroyTaskHandle, Func<TaskHandle, bool, bool> cancelTaskHandle, bool appendNewline)
        {
            // Set the output/error callbacks
            _output = output;
            _error = error;

            // Setup the callbacks
            _cancelToken = cancelToken;
            _destroyTaskHandle = destroyTaskHandle;
            _cancelFevalTask = cancelTaskHandle;
            _appendNewline = appendNewline;

            SuccessCallback = HandleFevalSuccess;
            ExceptionCallback = HandleFevalException;

            WriteCallback = HandleFevalWriter;
            DeleteCallback = HandleFevalDeleter;

            // Keep this FevalTaskBuilder object alive through a gcHandle
            _gcHandleToThis = GCHandle.Alloc(this);

            // Created without RunContinuationsAsynchronously, so code awaiting Task may run inline
            // inside the native callback that completes it.
            _taskSource = new TaskCompletionSource<ArrayImplHandle[]>();
            // The registration is disposed in Dispose, so cancelling after teardown no longer
            // calls the cancel delegate.
            _cancelTokenRegistration = _cancelToken.Register(Cancel);
        }
        public FevalTaskBuilder(TextWriter output, TextWriter error, CancellationToken cancelToken,
            Action<TaskHandle> destroyTaskHandle, Func<TaskHandle, bool, bool> cancelTaskHandle)
            : this(output, error, cancelToken, destroyTaskHandle, cancelTaskHandle, false)
        {
        }

        /// <summary>
        /// Order matters: stop listening for cancel, destroy the native task through the delegate,
        /// clear the handle, and free the GCHandle last so the object stays reachable until
        /// teardown ends.
        /// </summary>
        private void Dispose()
        {
            _cancelTokenRegistration.Dispose();
            _destroyTaskHandle(TaskHandle);
            TaskHandle = default;
            _gcHandleToThis.Free();
        }

        private void Cancel()
        {
            // The stored result is read later by HandleFevalException to report cancellation
            // instead of the engine's error.
            CancelWasReceived = _cancelFevalTask(TaskHandle, true);
        }

        // This function must handle all deletions for all returned handles
        // ReSharper disable once UnusedParameter.Local
        // ReSharper disable once ParameterHidesMember
        private void HandleFevalSuccess(IntPtr ptr, ulong nlhs, bool scalar, IntPtr plhs)
        {
            // With no outputs plhs is not read and the task completes with a shared empty array.
            if (nlhs == 0)
            {
                _taskSource.SetResult(Array.Empty<ArrayImplHandle>());
                return;
            }

            // plhs points to nlhs contiguous pointers; element i is read at byte offset i *
            // IntPtr.Size, e.g. offset 16 for i = 2 in a 64-bit process.
            ArrayImplHandle[] handles = new ArrayImplHandle[nlhs];
            for (int i = 0; i < handles.Length; ++i)
            {
                IntPtr p = Marshal.ReadIntPtr(plhs, i * IntPtr.Size);
                handles[i] = ArrayImplHandle.FromPtr(p);
            }

            // SetResult, unlike TrySetResult, throws if the task is already completed, so this
            // must be the first completion.
            _taskSource.SetResult(handles);
        }

        // ReSharper disable once UnusedParameter.Local
        // ReSharper disable once ParameterHidesMember
        private void HandleFevalException(IntPtr ptr, ulong nlhs, bool scalar, EngineExceptionType exceptionType, IntPtr message)
        {
            // An accepted cancel wins over whatever error the engine reports, and the task ends in
            // the Canceled state tied to the token.
            if (CancelWasReceived)
            {
                _taskSource.TrySetCanceled(_cancelToken);
                return;
            }

            switch (exceptionType)
            {
                case EngineExceptionType.EXECUTION:
                case EngineExceptionType.SYNTAX:
                    {
                        // The text is built as identifier, colon, message: identifier "a:b" with
                        // message "oops" gives "a:b: oops", and an empty identifier leaves only
                        // "oops".
                        string errorMessage = string.Empty;
                        var stackTrace = new List<MIDELORStackTraceElement>();
                        var lineNumber = new List<int>();
                        var fileName = new List<string>();
                        var filePath = new List<string>();
                        // For these two types message is an array handle to an error struct,
                        // disposed here; its first element holds the fields read below.
                        using (var input = ArrayImplHandle.FromPtr(message))
                        using (var referenceHandle = input.CreateReference(0))
                        {
                            // A field that is missing or cannot be read is skipped
                            try
                            {
                                using (var identifierHandle = referenceHandle.StructGetFieldCopy(IdentifierString))
                                {
                                    if (!identifierHandle.IsEmpty)
                                    {
                                        using (var reference = identifierHandle.CreateReference(0))
                                        {
                                            var handlePtr = reference.GetPodValue();
                                            // NumberOfElements gives the count of UTF-16
                                            // characters to read, since the text is taken by
                                            // length.
                                            int length = (int)identifierHandle.NumberOfElements;
                                            errorMessage = Marshal.PtrToStringUni(handlePtr, length) + ": ";
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                using (var messageHandle = referenceHandle.StructGetFieldCopy(MessageString))
                                using (var reference = messageHandle.CreateReference(0))
                                {
                                    var handlePtr = reference.GetPodValue();
                                    int length = (int)messageHandle.NumberOfElements;
                                    errorMessage += Marshal.PtrToStringUni(handlePtr, length);
                                }
                            }
                            catch
                            {
                            }

                            try
                            {
                                // Each stack element adds a file path, a name and a line in that
                                // order, so a failure partway through one element can leave the
                                // lists of unequal length.
                                using (var stackHandle = referenceHandle.StructGetFieldCopy(StackString))
                                {
                                    if (!stackHandle.IsEmpty)
                                    {
                                        for (ulong j = 0; j < stackHandle.NumberOfElements; j++)
                                        {
                                            using (var referenceStack = stackHandle.CreateReference(j))
                                            {
                                                // Retrieve the File's name and path
                                                using (var file = referenceStack.StructGetFieldCopy(FileString))
                                                using (var reference = file.CreateReference(0))
                                                {
                                                    var handlePtr = reference.GetPodValue();
                                                    int length = (int)file.NumberOfElements;
                                                    filePath.Add(Marshal.PtrToStringUni(handlePtr, length));
                                                }

                                                using (var name = referenceStack.StructGetFieldCopy(NameString))
                                                using (var reference = name.CreateReference(0))
                                                {
                                                    var handlePtr = reference.GetPodValue();
                                                    int length = (int)name.NumberOfElements;
                                                    fileName.Add(Marshal.PtrToStringUni(handlePtr, length));
                                                }

                                                using (var line = referenceStack.StructGetFieldCopy(LineString))
                                                using (var iterator = line.ArrayBegin(false))
                                                {
                                                    var iteratorPtr = iterator.GetPodValue();
                                                    // Line is stored as a double and truncated to int,
                                                    // e.g. 12.0 becomes 12.
                                                    var lineNum =
                                                        (int)Marshal.PtrToStructure<double>(iteratorPtr);
                                                    lineNumber.Add(lineNum);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        // Iterating over lineNumber.Count keeps indexes valid because Line is
                        // added last for each element, so fileName and filePath hold at least as
                        // many entries.
                        for (int i = 0; i < lineNumber.Count; ++i)
                        {
                            MIDELORStackTraceElement ele = new MIDELORStackTraceElement
                            {
                                FileName = fileName[i],
                                LineNumber = lineNumber[i],
                                FilePath = filePath[i]
                            };
                            stackTrace.Add(ele);
                        }
                        _taskSource.TrySetException(MIDELORExecutionException.FromErrorMessage(errorMessage, stackTrace));
                    }
                    break;
                case EngineExceptionType.INTERRUPTED:
                    {
                        // For the remaining types message is a null-terminated ANSI string.
                        // TrySetException leaves the task Faulted rather than Canceled, so
                        // awaiting it rethrows this OperationCanceledException.
                        string exceptionMessage = Marshal.PtrToStringAnsi(message);
                        _taskSource.TrySetException(new OperationCanceledException(exceptionMessage));
                    }
                    break;
                case EngineExceptionType.CANCELLED:
                    {
                        string exceptionMessage = Marshal.PtrToStringAnsi(message);
                        _taskSource.TrySetException(new OperationCanceledException(exceptionMessage));
                    }
                    break;
                case EngineExceptionType.STOPPED:
                    {
                        string exceptionMessage = Marshal.PtrToStringAnsi(message);
                        // A stopped engine is reported as unavailable rather than as an execution
                        // error.
                        _taskSource.TrySetException(new MIDELORNotAvailableException(exceptionMessage));
                    }
                    break;
                case EngineExceptionType.OTHER:
                    {
                        string exceptionMessage = Marshal.PtrToStringAnsi(message);
                        _taskSource.TrySetException(new MIDELORExecutionException(exceptionMessage));
                    }
                    break;
            }
        }

        // ReSharper disable once UnusedParameter.Local
        // ReSharper disable once ParameterHidesMember
        private void HandleFevalWriter(IntPtr textWriterPtr, IntPtr output, ulong outputLength)
        {
            // The marker passed by native code selects the writer, and each call writes one chunk
            // as it arrives.
            TextWriter textWriter = PtrToTextWriter(textWriterPtr);

            string text = Marshal.PtrToStringUni(output, (int)outputLength);
            if (_appendNewline)
            {
                textWriter.WriteLine(text);
            }
            else
            {
                textWriter.Write(text);
            }
        }

        // ReSharper disable once UnusedParameter.Local
        // ReSharper disable once ParameterHidesMember
        private void HandleFevalDeleter(IntPtr textWriterPtr)
        {
            TextWriter textWriter = PtrToTextWriter(textWriterPtr);
            // Flushing here pushes out buffered text for this writer before teardown can run.
            textWriter.Flush();

            // ReSharper disable once MergeIntoPattern
            if (textWriterPtr == OutputPtr)
                OutputDeleterWasInvoked = true;
            else
                ErrorDeleterWasInvoked = true;

            // Teardown waits until both writers have been deleted, in either order.
            if (OutputDeleterWasInvoked && ErrorDeleterWasInvoked)
            {
                Dispose();
            }
        }
    }
}
