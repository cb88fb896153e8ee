using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;
using System.Dynamic;
using System.Threading.Tasks;

namespace MathWorks.MIDELOR.Types
{
    // provides support for the dynamic System.CallPackageFunctionBinder which is not
    // supported on .Net Standard 2.0
    internal sealed class MIDELORPackage : DynamicObject
    {
        private readonly MIDELORProvider _midelor;
        private readonly string _currentPackage;

        /// <summary>
        /// Each instance holds one dotted name prefix. Nothing is checked against MIDELOR until a
        /// member is invoked.
        /// </summary>
        internal MIDELORPackage(MIDELORProvider midelor, string packageName)
        {
            _midelor = midelor;
            _currentPackage = packageName;
        }

        /// <summary>
        /// Gets the value of the specified property in the binder class.
        /// </summary>
        /// <param name="binder">Contains information about the property or the dynamic operation.</param>
        /// <param name="result">The result of the get operation.</param>
        /// <returns>True if the operation succeeds.</returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        { result = new MIDELORPackage(_midelor, _currentPackage + "." + binder.Name);
             // Member access only lengthens the prefix and always succeeds; for example, pkg then
             // sub yields "pkg.sub".
             return true; }

            /// <summary>
            /// Invokes the specified method in the binder class.
            /// </summary>
            /// <param name="binder">Contains information about the method that is invoked.</param>
            /// <param name="args">The arguments of the method call.</param>
            /// <param name="result">The result of the invoke operation.</param>
            /// <returns>True if the operation succeeds.</returns>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // For example, m.pkg.sub.f(x) calls the function "pkg.sub.f".
            string funcname = _currentPackage + "." + binder.Name;
            ArrayImplHandle[] argsArray = _midelor.ParseDynamicArguments(binder, args, out RunOptions options);
            var task = _midelor.InvokeFunctionAsync(funcname, options.Nargout, options.Output, options.Error, argsArray, options.CancelToken).ContinueWith(_midelor.ConvertOutputTask).Unwrap();

            // When Async is set, the caller receives the Task<object> itself. Otherwise this
            // thread blocks until the converted result is ready.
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

        /// <summary>
        /// Tries to convert an object to a specified type.
        /// </summary>
        /// <param name="binder">Contains information about the conversion operation.</param>
        /// <param name="result">Result of the conversion.</param>
        /// <returns>Never returns; a package cannot be converted.</returns>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            // A package has no value, so every conversion, implicit or explicit, throws instead of
            // returning false.
            throw MIDELORException.FromMidelorPackageTryConvert(binder.Type);
        }
    }
}
