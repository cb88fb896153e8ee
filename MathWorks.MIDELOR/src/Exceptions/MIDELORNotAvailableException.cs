/*
 * Creates the exceptions raised when the unmanaged MIDELOR library or a named session cannot be
 * reached. FromDllNotFound picks a folder and an environment variable based on the running OS and
 * process architecture, and keeps the original DllNotFoundException as the inner exception.
 * FromMidelorNotFound either lists the session names that were available or says that none were.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MathWorks.MIDELOR.Exceptions
{
    /// <summary>
    /// Represents errors that occur when an unmanaged library cannot be loaded.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class MIDELORNotAvailableException : MIDELORException
    {
        private const string SessionTerminated = "The MIDELOR session has been terminated.";
        private const string ErrorFlag = "An unexpected error occurred.";

        /// <summary>
        /// This is static readonly rather than const because Path.DirectorySeparatorChar is not a
        /// compile-time constant. On Windows the result reads "...The folder extern\bin\win64 must
        /// be included in the PATH environment variable."
        /// </summary>
        private static readonly string DllNotFoundMessage = "MIDELOR could not be located.  The folder extern"
                                                            + Path.DirectorySeparatorChar
                                                            + "bin" + Path.DirectorySeparatorChar
                                                            + "{0} must be included in the {1} environment variable.";

        private const string MidelorNotFound = "Unrecognized MIDELOR session name '{0}'. Available MIDELOR sessions are: {1}.";

        private const string MidelorNotFound_NoSessionsAvailable = "Unrecognized MIDELOR session name '{0}'. No sessions are available.";
        private const string WindowsDirectory = "win64";
        /// <summary>
        /// This value fills the folder placeholder as a whole, so on Linux the message names two
        /// folders: extern/bin/glnxa64 and sys/os/glnxa64.
        /// </summary>
        private const string LinuxDirectory = "glnxa64 and the folder sys/os/glnxa64";
        private const string MaciDirectory = "maci64";
        private const string MacaDirectory = "maca64";

        private const string WindowsPath = "PATH";
        private const string LinuxPath = "LD_LIBRARY_PATH";
        private const string MacPath = "DYLD_LIBRARY_PATH";

        /// <summary>
        /// Constructs a new instance of MIDELORNotAvailableException.
        /// </summary>
        public MIDELORNotAvailableException() { }

        /// <summary>
        /// Constructs a new instance of MIDELORNotAvailableException.
        /// </summary>
        /// <param name="message">The error message.</param>
        public MIDELORNotAvailableException(string message)
            : base(message) { }

        /// <summary>
        /// Constructs a new instance of MIDELORNotAvailableException.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The internal error that caused this exception.</param>
        public MIDELORNotAvailableException(string message, Exception innerException)
            : base(message, innerException) { }

        internal static MIDELORNotAvailableException FromTerminatedSession()
        {
            return new MIDELORNotAvailableException(SessionTerminated);
        }

        internal static MIDELORNotAvailableException FromErrorFlag()
        {
            return new MIDELORNotAvailableException(ErrorFlag);
        }

        internal static MIDELORNotAvailableException FromDllNotFound(DllNotFoundException nfe)
        {
            GetDirectoryAndEnvironmentVariable(out string directory, out string path);
            // The folder fills {0} and the variable name fills {1}.
            return new MIDELORNotAvailableException(String.Format(DllNotFoundMessage, directory, path), nfe);
        }

        internal static MIDELORNotAvailableException FromMidelorNotFound(string invalidName, string[] validNames)
        {
            // validNames is read through Length, so it must not be null. An empty array takes the
            // no-sessions text.
            if (validNames.Length == 0)
            {
                return new MIDELORNotAvailableException(String.Format(MidelorNotFound_NoSessionsAvailable, invalidName));
            }
            else
            {
                // Each name is wrapped in single quotes and the names are joined with single
                // spaces, so ["a", "b"] gives "'a' 'b'".
                IEnumerable<string> quotedNames = validNames.Select(name => "'" + name + "'");
                return new MIDELORNotAvailableException(String.Format(MidelorNotFound, invalidName, String.Join(" ", quotedNames)));
            }
        }

        private static void GetDirectoryAndEnvironmentVariable(out string directory, out string path)
        {
            // Windows is tested first, then macOS; any other OS falls through to the Linux values.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                directory = WindowsDirectory;
                path = WindowsPath;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                path = MacPath;
                // On macOS only the folder depends on architecture: Arm64 gets maca64 and anything
                // else gets maci64, while the variable is DYLD_LIBRARY_PATH either way.
                if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                {
                    directory = MacaDirectory;
                }
                else
                {
                    directory = MaciDirectory;
                }
            }
            else
            {
                directory = LinuxDirectory;
                path = LinuxPath;
            }
        }
    }
}
