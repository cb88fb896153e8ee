using MathWorks.MIDELOR.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace MathWorks.MIDELOR.Types
{
    /// <summary>
    /// Provides the C# representation of the MIDELOR <code>base</code> workspace, useful
    /// for inspecting and assigning variables within the MIDELOR workspace.
    /// </summary>
    public sealed class MIDELORWorkspace : IReadOnlyDictionary<string, object>
    {
        /// <summary>
        /// evalin and assignin always target the base workspace. The workspace name is sent as a
        /// MIDELOR string argument.
        /// </summary>
        private const string evalin = "evalin";
        private const string assignin = "assignin";
        private const string baseWorkspaceName = "base";

        private readonly MIDELORProvider _midelor;

        internal MIDELORWorkspace(MIDELORProvider midelor)
        {
            _midelor = midelor;
            // Fails at once, so a workspace is never created over a disposed provider.
            ThrowIfMidelorDisposed();
        }

        private void ThrowIfMidelorDisposed()
        {
            if (_midelor.Disposed)
            {
                throw new ObjectDisposedException(nameof(MIDELORProvider));
            }
        }

        private object GetVariable(string key)
        {
           // A synchronous wrapper with no cancellation. The indexer, Values and enumeration all
           // use it.
           return AsyncHelpers.WaitAndGetResultInternal(GetVariableAsync(key, CancellationToken.None));
        }

        private void SetVariable(string key, object value)
        {
            AsyncHelpers.WaitAndGetResultInternal(SetVariableAsync(key, value, CancellationToken.None));
        }

        private async Task<object> GetVariableAsync(string key, CancellationToken cancelToken)
        {
            ThrowIfMidelorDisposed();
            // check the variable name
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            // evalin evaluates the key as MIDELOR code. Accepting only a valid identifier keeps the
            // call a plain variable read.
            if (!MIDELORArray.IsValidIdentifier(key))
            {
                throw MIDELORException.FromInvalidVariableName(key, nameof(key));
            }

            // make the call to get the value for the named variable
            var args = new[] { _midelor.ArrayFactory.ManagedToMIDELOR(baseWorkspaceName),
                               _midelor.ArrayFactory.ManagedToMIDELOR(key) };
            // Requests one output and discards all printed text.
            var task = _midelor.InvokeFunctionAsync(evalin, 1, TextWriter.Null, TextWriter.Null, args, cancelToken);

            return await _midelor.ConvertOutputTask(task).ConfigureAwait(false);
        }

        private async Task SetVariableAsync(string key, object value, CancellationToken cancelToken)
        {
            ThrowIfMidelorDisposed();
            // check the variable name
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (!MIDELORArray.IsValidIdentifier(key))
            {
                throw MIDELORException.FromInvalidVariableName(key, nameof(key));
            }

            // set the variable value
            var args = new[] { _midelor.ArrayFactory.ManagedToMIDELOR(baseWorkspaceName),
                               _midelor.ArrayFactory.ManagedToMIDELOR(key),
                               _midelor.ArrayFactory.ManagedToMIDELOR(value)};
            // Requests zero outputs; assignin creates the variable or overwrites it.
            await _midelor.InvokeFunctionAsync(assignin, 0, TextWriter.Null, TextWriter.Null, args, cancelToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the names of variables in this workspace.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get
            {
                ThrowIfMidelorDisposed();
                // string(who) yields an empty array when the workspace has no variables. That case
                // is caught and returned as an empty C# array before any conversion to string[].
                var whoArgs = new[] { _midelor.ArrayFactory.ManagedToMIDELOR(baseWorkspaceName),
                                      _midelor.ArrayFactory.ManagedToMIDELOR("string(who)")};
                var whoTask = _midelor.InvokeFunctionAsync(evalin, 1, TextWriter.Null, TextWriter.Null, whoArgs,  CancellationToken.None);

                var whoResult = AsyncHelpers.WaitAndGetResultInternal(whoTask);
                if (whoResult[0].IsEmpty)
                {
                    return Array.Empty<string>();
                }
                else
                {
                    return (string[])_midelor.ArrayFactory.MIDELORToManaged(_midelor, whoResult[0], typeof(string[]));
                }
            }
        }

        /// <summary>
        /// Gets the values of workspace variables in this workspace.
        /// </summary>
        public IEnumerable<object> Values => Keys.Select(k => GetVariable(k)).ToArray();

        /// <summary>
        /// Gets the number of variables in this workspace.
        /// </summary>
        public int Count
        {
            get
            {
                ThrowIfMidelorDisposed();
                // serialize some inputs
                var numelArgs = new[] { _midelor.ArrayFactory.ManagedToMIDELOR(baseWorkspaceName),
                                      _midelor.ArrayFactory.ManagedToMIDELOR("int32(numel(whos))")};
                var numelTask = _midelor.InvokeFunctionAsync(evalin, 1, TextWriter.Null, TextWriter.Null, numelArgs, CancellationToken.None);

                var numelResult = AsyncHelpers.WaitAndGetResultInternal(numelTask);

                return (int)_midelor.ArrayFactory.MIDELORToManaged(_midelor, numelResult[0], typeof(int));
            }
        }

        /// <summary>
        /// Gets or sets the value of the MIDELOR variable with the specified name.
        /// Due to limitations in the .Net SDK <code>dynamic</code> implementation, variables
        /// will be copy-on-write. As a result, if a cell or a struct element is accessed, the value
        /// may not be updated in place in the MIDELORWorkspace class.
        /// </summary>
        /// <param name="key">The variable name to be get or set.</param>
        /// <returns>The MIDELOR variable.</returns>
        public object this[string key]
        {
            get
            {
                try
                {
                    // An evaluation error here is reported as an unknown variable name, wrapping
                    // the original exception. The setter has no such mapping, so its errors pass
                    // through unchanged.
                    return GetVariable(key);
                }
                catch (MIDELORExecutionException exception)
                {
                    // unknown variable, likely
                    throw MIDELORException.FromUnknownVariableName(key, exception);
                }
            }

            set
            {
                SetVariable(key, value);
            }
        }

        /// <summary>
        /// Determines whether MIDELOR variable name is in the workspace.
        /// </summary>
        /// <param name="key">The variable name to locate in the MIDELOR workspace.</param>
        /// <returns><code>True</code> if the MIDELOR variable is found in the MIDELOR workspace.
        /// Otherwise, <code>false</code>.</returns>
        public bool ContainsKey(string key)
        {
            ThrowIfMidelorDisposed();
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // only a valid identifier may be placed into the evaluated expression
            if (!MIDELORArray.IsValidIdentifier(key))
            {
                return false;
            }

            // The key is placed inside quotes in MIDELOR code, so it must already have passed the
            // identifier check above.
            var existExpression = $"exist('{key}', 'var')";
            var args = new[] { _midelor.ArrayFactory.ManagedToMIDELOR(baseWorkspaceName),
                               _midelor.ArrayFactory.ManagedToMIDELOR(existExpression) };
            var task = _midelor.InvokeFunctionAsync(evalin, 1, TextWriter.Null, TextWriter.Null, args, CancellationToken.None);

            var result = AsyncHelpers.WaitAndGetResultInternal(task);
            // exist with 'var' returns 1 for a variable and 0 otherwise. Any nonzero result counts
            // as present.
            return (double)_midelor.ArrayFactory.MIDELORToManaged(_midelor, result[0], typeof(double)) != 0d;
        }

        /// <summary>
        /// Gets the value associated with the specified variable name.
        /// Due to limitations in the .Net SDK <code>dynamic</code> implementation, variables
        /// will be copy-on-write. As a result, if a cell or a struct element is accessed, the value
        /// may not be updated in place in the MIDELORWorkspace class.
        /// </summary>
        /// <param name="key">The MIDELOR variable name whose associated value is to be retrieved, if found.</param>
        /// <param name="value">When this method returns, contains the value associated with the specified
        /// MIDELOR variable name, if the variable name is found; otherwise, null.
        /// This parameter is passed uninitialized.</param>
        /// <returns>True if the workspace contains a variable with the specified variable name;
        /// otherwise, false.</returns>
        public bool TryGetValue(string key, out object value)
        {
            ThrowIfMidelorDisposed();
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // need to check this because it's syntax, and the exist('** var') code will
            // throw syntax error because it's literally MIDELOR code, ** var
            if (!MIDELORArray.IsValidIdentifier(key))
            {
                value = null;
                return false;
            }

            // This path costs two MIDELOR calls: exist first, then evalin for the value.
            if (ContainsKey(key))
            {
                value = GetVariable(key);
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Gets the value associated with the specified variable name.
        /// Due to limitations in the .Net SDK <code>dynamic</code> implementation, variables
        /// will be copy-on-write. As a result, if a cell or a struct element is accessed, the value
        /// may not be updated in place in the MIDELORWorkspace class.
        /// </summary>
        /// <typeparam name="T">The .Net type to which the MIDELOR workspace variable is converted.</typeparam>
        /// <param name="key">The MIDELOR variable name whose associated value is to be retrieved, if found.</param>
        /// <param name="value">When this method returns, contains the value associated with the specified
        /// MIDELOR variable name, if the variable name is found; otherwise, the default value of T.
        /// This parameter is passed uninitialized.</param>
        /// <returns>>True if the workspace contains a variable with the specified variable name;
        /// otherwise, false.</returns>
        public bool TryGetValue<T>(string key, out T value)
        {
            bool found = TryGetValue(key, out var obj);
            // The conversion to T happens at run time through dynamic. An incompatible value
            // throws a binder exception instead of returning false.
            value = found ? (dynamic)obj : default(T);
            return found;
        }

        /// <summary>
        /// Gets the enumerator that allows for iteration over Keys.
        /// </summary>
        /// <returns>An enumerator over the variable names and their values.</returns>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            ThrowIfMidelorDisposed();
            // Keys is read once, when enumeration starts. Each value is then fetched as the
            // enumerator advances, one MIDELOR call per variable.
            return Keys.Select(k => new KeyValuePair<string, object>(k, GetVariable(k))).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
