using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MathWorks.MIDELOR.Types
{

    // options for calls to feval
    public struct RunOptions
    {
        /// <summary>
        /// These defaults apply whenever a field is unset. That includes default(RunOptions), where
        /// all the nullable fields are null.
        /// </summary>
        private const int NargoutDefault = 1;
        private const bool AsyncDefault = false;
        private static readonly CancellationToken CancelTokenDefault = CancellationToken.None;

        private int? _nargout;
        private bool? _async;
        private CancellationToken? _cancelToken;
        private TextWriter _output;
        private TextWriter _error;
        /// <summary>
        /// The WasSet flags tell an explicit null writer apart from an unset one. Once a writer is
        /// set, its getter returns the stored value even if that value is null; an unset getter
        /// returns the console stream.
        /// </summary>
        private bool _outputWasSet;
        private bool _errorWasSet;

        /// <summary>
        /// Read on every access, so options that were never set follow a later Console.SetOut.
        /// </summary>
        private static TextWriter OutputDefault => Console.Out;
        private static TextWriter ErrorDefault => Console.Error;

        public RunOptions(int nargout = NargoutDefault, bool async = AsyncDefault)
        {
            _nargout = nargout;
            _async = async;
            _cancelToken = CancelTokenDefault;
            _output = null;
            _error = null;
            _outputWasSet = false;
            _errorWasSet = false;
        }

        /// <summary>
        /// Supplying a cancellation token always sets Async to true.
        /// </summary>
        public RunOptions(CancellationToken cancelToken, int nargout = NargoutDefault)
        {
            _nargout = nargout;
            _async = true;
            _cancelToken = cancelToken;
            _output = null;
            _error = null;
            _outputWasSet = false;
            _errorWasSet = false;
        }

        /// <summary>
        /// Passing the writers marks both as set, so a null passed here is kept and not replaced by
        /// the console.
        /// </summary>
        public RunOptions(TextWriter output, TextWriter error, int nargout = NargoutDefault, bool async = AsyncDefault)
        {
            _nargout = nargout;
            _async = async;
            _cancelToken = CancelTokenDefault;
            _output = output;
            _error = error;
            _outputWasSet = true;
            _errorWasSet = true;
        }

        public RunOptions(TextWriter output, TextWriter error, CancellationToken cancelToken, int nargout = NargoutDefault)
        {
            _nargout = nargout;
            _async = true;
            _cancelToken = cancelToken;
            _output = output;
            _error = error;
            _outputWasSet = true;
            _errorWasSet = true;
        }

        public int Nargout
        {
            // Returns 1 when unset, as in default(RunOptions).
            get => _nargout ?? NargoutDefault;
            set => _nargout = value;
        }

        public bool Async
        {
            get => _async ?? AsyncDefault;
            set => _async = value;
        }

        public CancellationToken CancelToken
        {
            get => _cancelToken ?? CancelTokenDefault;
            set => _cancelToken = value;
        }

        public TextWriter Output
        {
            get => _outputWasSet ? _output : OutputDefault;
            set
            {
                _outputWasSet = true;
                _output = value;
            }
        }

        public TextWriter Error
        {
            get => _errorWasSet ? _error : ErrorDefault;
            set
            {
                _errorWasSet = true;
                _error = value;
            }
        }
    }

    /// <summary>
    /// Base class of mexhost and MATLABMCR that provides the shared functionality of calling into MIDELOR.
    /// </summary>
    public abstract class MIDELORProvider : DynamicObject, IDisposable
    {
        internal readonly MIDELORArrayFactory ArrayFactory;

        /// <summary>
        /// When true, this instance has been disposed.
        /// </summary>
        public bool Disposed { get; private set; }

        internal MIDELORProvider(MIDELORArrayFactory arrayFactory)
        {
            if (arrayFactory == null)
            {
                throw new ArgumentNullException(nameof(arrayFactory));
            }
            ArrayFactory = arrayFactory;
        }

        /// <summary>
        /// C# destructor.
        /// </summary>
        ~MIDELORProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes of MIDELOR resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Subclasses override this method to dispose of the MIDELOR resources for their
        /// runtime.
        /// </summary>
        /// <param name="disposing">True if resources should be disposed as a result of calling <code>Dispose()</code>;
        /// false if they should be finalized.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes Dispose idempotent: a second Dispose, or the finalizer after Dispose, returns
            // here. Disposed can only become true in this base method.
            if (Disposed)
            {
                return;
            }
            Disposed = true;
        }

        /// <summary>
        /// Support for replacement of <code>System.CallPackageFunctionBinder</code>, which we cannot use because
        /// it is not available for .Net Standard libraries.
        /// </summary>
        /// <param name="binder">Contains information about the property or the dynamic operation.</param>
        /// <param name="result">the result of the get operation</param>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Any member name is treated as a package root without asking MIDELOR. A call such as
            // m.pkg.f() then resolves through MIDELORPackage.
            result = new MIDELORPackage(this, binder.Name);
            return true;
        }

        /// <summary>
        /// Support for replacement of <code>System.CallPackageFunctionBinder</code>, which we cannot use because
        /// it is not available for .Net Standard libraries.
        /// </summary>
        /// <param name="binder">Contains information about the method that is invoked.</param>
        /// <param name="args">the arguments of the method call.</param>
        /// <param name="result">the result of the invoke operation</param>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // Only invocation checks Disposed. Member access just builds a package name.
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(MIDELORProvider));
            }

            // args might include name-value pairs expressed as named CLR arguments,
            // and they might also include a RunOptions specification.
            ArrayImplHandle[] argsArray = ParseDynamicArguments(binder, args, out RunOptions options);
            // ContinueWith passes in the finished task, and ConvertOutputTask awaits it, so faults
            // and cancellation still propagate. Unwrap turns the resulting Task<Task<object>> into
            // a Task<object>.
            var task = InvokeFunctionAsync(binder.Name, options.Nargout, options.Output, options.Error, argsArray, options.CancelToken).ContinueWith(ConvertOutputTask).Unwrap();

            if (options.Async)
            {
                result = task;
            }
            else
            {
                result = AsyncHelpers.WaitAndGetResultInternal(task);
            }

            return true;
        }

        // preprocess incoming arguments: an optional leading RunOptions, then the regular
        // arguments, then the named arguments, which are passed on as name-value pairs.
        internal ArrayImplHandle[] ParseDynamicArguments(InvokeMemberBinder binder, object[] args, out RunOptions options)
        {
            // Without a leading RunOptions the defaults apply: one output, synchronous, console
            // streams, no cancellation.
            options = default;

            // no arguments
            if (args.Length == 0)
            {
                return Array.Empty<ArrayImplHandle>();
            }

            // pull out the RunOptions, if supplied
            int firstArg = 0;
            // RunOptions is recognised only in the first position. Anywhere else it is converted
            // like an ordinary argument.
            if (args[0] is RunOptions runOptions)
            {
                options = runOptions;
                firstArg = 1;
            }

            // no regular arguments
            if (args.Length - firstArg == 0)
            {
                return Array.Empty<ArrayImplHandle>();
            }

            // find the name-value arguments
            var nameValueArgs = GetNameValueArgs(binder, args);

            // find the number of regular arguments
            var firstNameValueArg = args.Length - nameValueArgs.Count;

            // fill in the regular arguments
            var argsArray = new ArrayImplHandle[args.Length - firstArg + nameValueArgs.Count];
            // Each named argument takes two slots (name and value), which is why its count is
            // added on top of args.Length. For example, args [opts, 1, 2, 3] with names ["x"]
            // gives 4 - 1 + 1 = 4 slots. The values 1 and 2 fill slots 0 and 1, then "x" and 3
            // fill slots 2 and 3.
            int i = firstArg;
            for (; i < firstNameValueArg; i++)
            {
                argsArray[i - firstArg] = ArrayFactory.ManagedToMIDELOR(args[i]);
            }

            // fill in the name-value arguments
            foreach (var kvp in nameValueArgs)
            {
                var name = kvp.Key;
                var val = kvp.Value;
                // The name goes first and its value directly after, as a MIDELOR name-value pair.
                argsArray[i - firstArg] = ArrayFactory.ManagedToMIDELOR(name);
                argsArray[i - firstArg + 1] = ArrayFactory.ManagedToMIDELOR(val);
                i += 2;
            }

            return argsArray;
        }

        private Dictionary<string, object> GetNameValueArgs(InvokeMemberBinder binder, object[] args)
        {
            // C# puts named arguments after all positional ones, and CallInfo lists their names in
            // call order. So the last name belongs to the last argument.
            ReadOnlyCollection<string> argumentNames = binder.CallInfo.ArgumentNames;
            Dictionary<string, object> nameValueArgs = new Dictionary<string, object>(argumentNames.Count);

            for (int i = 0; i < argumentNames.Count; i++)
            {
                // the end of the actual argument list is the order of the names
                var name = argumentNames[argumentNames.Count - 1 - i];

                // the end of the array of arguments correspond to the order of the names.
                // search from the end, working towards the start
                var val = args[args.Length - 1 - i];
                // For example, f(1, a: 2, b: 3) gives names [a, b] and args [1, 2, 3]. Step i = 0
                // maps b to 3, and step i = 1 maps a to 2.
                nameValueArgs.Add(name, val);
            }

            return nameValueArgs;
        }

        internal async Task<object> ConvertOutputTask(Task<ArrayImplHandle[]> outputTask)
        {
            // ConfigureAwait(false) lets the continuation run without the caller's synchronization
            // context, which a blocking caller may be holding.
            var output = await outputTask.ConfigureAwait(false);
            // A single output is wrapped as its own value. Zero outputs or several outputs come
            // back together in one FevalTaskResult.
            if (output.Length == 1)
            {
                return ArrayFactory.WrapArrayImplHandle(this, output[0]);
            }
            else
            {
                return new FevalTaskResult(this, ArrayFactory, output);
            }
        }

        /// <summary>
        /// Asynchronously invokes a MIDELOR function. Called by code gen code
        /// to perform MIDELOR actions in an implementation-neutral manner.
        /// </summary>
        /// <param name="functionName">The name of the MIDELOR function.</param>
        /// <param name="outputCount">The number of output arguments to expect from MIDELOR.</param>
        /// <param name="outputStream">Where to send output text from evaluating commands.</param>
        /// <param name="errorStream">Where to send error text from evaluating commands.</param>
        /// <param name="args">The input arguments to the called function, which must be MIDELOR arrays.</param>
        /// <param name="cancelToken">A cancellation token that can be used to interrupt evaluation of expression asynchronously.</param>
        /// <returns>An array of MIDELOR arrays, comprising the outputs of the evaluation.</returns>
        internal abstract Task<ArrayImplHandle[]> InvokeFunctionAsync(string functionName, int outputCount, TextWriter outputStream, TextWriter errorStream, ArrayImplHandle[] args, CancellationToken cancelToken);
    }
}
