using System;
using System.ComponentModel;

namespace MathWorks.MIDELOR.Exceptions
{
    /// <summary>
    /// Represents errors that occur when converting an unsupported type between
    /// .NET and MIDELOR.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class UnsupportedTypeException : MIDELORException
    {
        /// <summary>
        /// Constructs a new instance of UnsupportedTypeException.
        /// </summary>
        public UnsupportedTypeException() { }

        /// <summary>
        /// Constructs a new instance of UnsupportedTypeException.
        /// </summary>
        /// <param name="message">The error message.</param>
        public UnsupportedTypeException(string message)
            : base(message) { }

        /// <summary>
        /// Constructs a new instance of UnsupportedTypeException.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The internal error that caused this exception.</param>
        public UnsupportedTypeException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
