using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace MathWorks.MIDELOR.Exceptions
{
    /// <summary>
    /// Represents errors that are thrown by MIDELOR during execution. The exception
    /// includes the line numbers of the error and the file names that the error
    /// occurred in.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class MIDELORExecutionException : MIDELORException
    {
        /// <summary>
        /// Constructs a new instance of MIDELORExecutionException.
        /// </summary>
        public MIDELORExecutionException() {}

        /// <summary>
        /// Constructs a new instance of MIDELORExecutionException.
        /// </summary>
        /// <param name="message">The error message.</param>
        public MIDELORExecutionException(string message)
            : base(message) { }

        /// <summary>
        /// Constructs a new instance of MIDELORExecutionException.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The internal error that caused this exception.</param>
        public MIDELORExecutionException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Builds one message made of the error text followed by one "Error in" line per stack
        /// frame, each ending in "\n". An empty stack still leaves the trailing newline after the
        /// message.
        /// </summary>
        internal static MIDELORExecutionException FromErrorMessage(string message, List<MIDELORStackTraceElement> stackTrace)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(message);
            sb.Append("\n");
            foreach (var element in stackTrace)
            {
                // LineNumber is a double, so it is formatted with default double formatting under
                // the current culture, for example "12".
                sb.AppendFormat("Error in {0} (line {1}) in file: {2}\n", element.FileName, element.LineNumber, element.FilePath);
            }
            return new MIDELORExecutionException(sb.ToString());
        }
    }

    /// <summary>
    /// This holds one frame of an execution error's call stack, used only to build the
    /// FromErrorMessage text.
    /// </summary>
    internal struct MIDELORStackTraceElement
    {
        public double LineNumber { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}
