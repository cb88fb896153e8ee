using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;
using System.Dynamic;
using System.Threading.Tasks;

namespace MathWorks.MIDELOR.Types
{

    /// <summary>
    /// Represents a MIDELOR object of class <code>handle</code>.
    /// </summary>
    public sealed class MIDELORObject : MIDELORArray
    {
        /// <summary>
        /// Internal MIDELOR helpers that read and write a property by name. The object handle is
        /// always passed to them as the first argument.
        /// </summary>
        private const string getProperty = "midelor.internal.engine.getProperty";
        private const string setProperty = "midelor.internal.engine.setProperty";

        internal MIDELORObject(MIDELORProvider midelor, ArrayImplHandle arrayHandle)
            : base(midelor, arrayHandle)
        {
        }

        /// <summary>
        /// Get the value of a MIDELOR property.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The value of the property.</returns>
        private object GetProperty(string propertyName)
        {
            // Blocks until the asynchronous read completes, so the dynamic getter returns a value
            // instead of a task.
            return AsyncHelpers.WaitAndGetResultInternal(GetPropertyAsync(propertyName));
        }

        /// <summary>
        /// Set the value of a property to a MIDELOR array.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="propertyValue">The new value to set the property.</param>
        private void SetProperty(string propertyName, object propertyValue)
        {
            AsyncHelpers.WaitAndGetResultInternal(SetPropertyAsync(propertyName, propertyValue));
        }

        private async Task<object> GetPropertyAsync(string propertyName)
        {
            ThrowIfMidelorDisposed();
            var args = new[] { ArrayImplHandle, Midelor.ArrayFactory.ManagedToMIDELOR(propertyName) };
            // Requests exactly one output and sends all printed text to TextWriter.Null, so the
            // caller never sees it. The call cannot be cancelled.
            var task = Midelor.InvokeFunctionAsync(getProperty, 1, System.IO.TextWriter.Null, System.IO.TextWriter.Null, args,
                                                  System.Threading.CancellationToken.None);

            return await Midelor.ConvertOutputTask(task).ConfigureAwait(false);
        }

        private async Task SetPropertyAsync(string propertyName, object propertyValue)
        {
            ThrowIfMidelorDisposed();
            // C# should prevent this, but just play defense here...
            if (ArrayImplHandle.ArrayType == ArrayType.VALUE_OBJECT)
            {
                throw MIDELORException.FromSettingValueObjectProperty();
            }
            var args = new[] { ArrayImplHandle,
                               Midelor.ArrayFactory.ManagedToMIDELOR(propertyName),
                               Midelor.ArrayFactory.ManagedToMIDELOR(propertyValue)};
            // Requests zero outputs, because only completion or a thrown error matters.
            await Midelor.InvokeFunctionAsync(setProperty, 0, System.IO.TextWriter.Null, System.IO.TextWriter.Null, args,
                                             System.Threading.CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Invokes the MIDELOR object method.
        /// </summary>
        /// <param name="binder">The binder that defines the operation.</param>
        /// <param name="args">The arguments that are passed to the object during the invoke operation.</param>
        /// <param name="result">The result of the method call.</param>
        /// <returns>True if the operation is successful, otherwise false.</returns>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            ThrowIfMidelorDisposed();
            // Shifts every argument one slot to the right to make room for the object handle.
            // Named arguments stay at the end, so their positions counted from the end do not
            // change.
            var newargs = new object[args.Length + 1];
            System.Array.Copy(args, 0, newargs, 1, args.Length);

            // prepend the run options
            if (args.Length > 0 && args[0] is RunOptions runOptions)
            {
                newargs[0] = runOptions;
                newargs[1] = ArrayImplHandle; // this
            }
            else // prepend this
            {
                newargs[0] = ArrayImplHandle;
            }

            return Midelor.TryInvokeMember(binder, newargs, out result);
        }

        /// <summary>
        /// Gets a MIDELOR property.
        /// </summary>
        /// <param name="binder">The binder that defines the operation.</param>
        /// <param name="result">The result.</param>
        /// <returns>True if the operation is successful, otherwise false.</returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Always reports success. An unknown property raises an exception from the MIDELOR call
            // and never makes the binder fall back.
            result = GetProperty(binder.Name);
            return true;
        }

        /// <summary>
        /// Sets a MIDELOR property.
        /// </summary>
        /// <param name="binder">The binder to use.</param>
        /// <param name="value">The new value of the property.</param>
        /// <returns>True when the property has been set.</returns>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            SetProperty(binder.Name, value);
            return true;
        }
    }
}
