using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types;
using MathWorks.MIDELOR.Types.SafeHandles;

namespace MathWorks.MIDELOR.Runtime
{
    /// <summary>
    /// Optional - must be specified in one and only one assembly if more than one are involved.
    /// Specify that this code archive will not launch and manage the JVM, overriding any default behavior.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    public class NojvmAttribute : Attribute
    {
        /// <param name="isJvmDisabled"></param>
        public NojvmAttribute(bool isJvmDisabled)
        {
            IsJvmDisabled = isJvmDisabled;
        }

        /// <summary>
        /// True if the JVM is disabled
        /// </summary>
        public bool IsJvmDisabled { get; private set; }
    }

    /// <summary>
    /// Optional - must be specified in one and only one assembly if more than one are involved.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    public class OutOfProcessAttribute : Attribute
    {
        /// <param name="isOutOfProcess"></param>
        public OutOfProcessAttribute(bool isOutOfProcess = true)
        {
            IsOutOfProcess = isOutOfProcess;
        }

        /// <summary>
        /// True if this code archive will run out of process (always on UI, system decides on non-UI).
        /// </summary>
        public bool IsOutOfProcess { get; private set; }
    }

    /// <summary>
    /// Optional - must be specified in one or more assemblies if more than one are involved.
    /// Specifies MIDELOR runtime options, overriding the default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true, Inherited = false)]
    public class RuntimeOptionAttribute : Attribute
    {
        /// <param name="option"></param>
        public RuntimeOptionAttribute(string option)
        {
            Option = option;
        }

        /// <summary>
        /// The specified runtime option
        /// </summary>
        public string Option { get; private set; }
    }

    /// <summary>
    /// cpp_library runtime interface
    /// </summary>
    public class MIDELORRuntime : MIDELORProvider
    {
        private readonly MidelorHandle _midelorHandle;
        private bool _disposed;

        private static bool _appTerminated = false;
        private static readonly object _appLock = new object();
        private static bool _noJvm = false;     // code archive has requested no JVM.  Used on Mac only.
        private static bool _outProcess = false; // code archive has requested out-of-process.  Used on Mac only.

        static MIDELORRuntime()
        {
            RuntimeInterop.InitializeApplication(GetApplicationOptions());
            // .NET Core implementation of TerminateApplication at ProcessExit event
            AppDomain.CurrentDomain.ProcessExit += (sender, eventArgs) =>
                ProcessExitingHandler(null);
        }

        //  Constructor MIDELOR Runtime provider for cpp_library.
        private MIDELORRuntime(MIDELORArrayFactory arrayFactory, string ctf) : base(arrayFactory)
        {
            _midelorHandle = RuntimeInterop.StartRuntime(ctf);
        }

        //  Constructor MIDELOR Runtime provider for cpp_library from a given MidelorHandle.
        private MIDELORRuntime(MIDELORArrayFactory arrayFactory, MidelorHandle midelorHandle) : base(arrayFactory)
        {
            _midelorHandle = midelorHandle;
        }

        /// <summary>
        /// Start MIDELOR runtime for cpp_library synchronously.
        /// </summary>
        /// <param name="ctfFile"> The location to the .ctf file. </param>
        /// <returns> Instance of the MIDELORRuntime provider. </returns>
        public static MIDELORRuntime StartMIDELOR(string ctfFile)
        {
            lock (_appLock)
            {
                ThrowIfTerminated();
                return new MIDELORRuntime(MIDELORArrayFactory.Default, ctfFile);
            }
        }

        /// <summary>
        /// Start MIDELOR runtime for cpp_library asynchronously.
        /// </summary>
        /// <param name="ctfFile"> The location to the .ctf file. </param>
        /// <returns> An awaitable task that returns an instance of the MIDELORRuntime provider. </returns>
        public static async Task<MIDELORRuntime> StartMIDELORAsync(string ctfFile)
        {
            return await StartMIDELORAsync(ctfFile, CancellationToken.None);
        }

        /// <summary>
        /// Start MIDELOR runtime for cpp_library asynchronously with a CancellationToken.
        /// Once MIDELOR Runtime has started, it cannot be interrupted even if cancelled.
        /// </summary>
        /// <param name="ctfFile"> The location to the .ctf file. </param>
        /// <param name="cancelToken"> The CancellationToken that can cancel the MIDELOR Runtime start. </param>
        /// <returns> An awaitable task that returns an instance of the MIDELORRuntime provider. </returns>
        public static async Task<MIDELORRuntime> StartMIDELORAsync(string ctfFile, CancellationToken cancelToken)
        {
            // Not hold app lock for the entire asynchronous operation period.
            lock (_appLock)
            {
                ThrowIfTerminated();
            }
            cancelToken.ThrowIfCancellationRequested();
            return await AsyncHelpers.WithInterruptInternal(AsyncHelpers.MakeAsyncInternal(() => StartMIDELOR(ctfFile)), cancelToken);
        }

        /// <summary>
        /// Terminate the shared copy of the MIDELOR application.
        /// All MIDELOR Runtime instances must have been terminated.
        /// </summary>
        public static void TerminateApplication()
        {
            lock (_appLock)
            {
                if (!_appTerminated)
                {
                    _appTerminated = true;

                    RuntimeInterop.TerminateApplication();
                }
            }
        }

        /// <summary>
        /// Block this thread until all MIDELOR figures are closed, or if no figures open, immediately returns control.
        /// </summary>
        public void WaitForFiguresToClose()
        {
            RuntimeInterop.WaitForFiguresToClose(_midelorHandle);
        }

        /// <summary>
        /// Convenience function.  May or may not be called after initialization.
        /// On Mac platform:
        /// If MCR was built with -nojvm option; or if MCR was built with -outproc option; or if the "-outproc" argument is specified in the options
        /// (even if -nojvm option was not specified at MCR build), then
        /// if userFunc launches a new thread, it is expected that the thread handles its own synchronization, the runloop stops when the thread exits.
        /// Otherwise, if we're not in NoJVM mode and OutOfProcess mode, the behavior depends on whether user function "launches another thread":
        /// If it does not launch another thread, i.e, the user function blocks, and keeps blocking until files are generated.
        /// If it does launch another thread: userFunc is invoked on a separate thread, and the current thread runs the CFRunLoop.
        /// An example of launching another thread is inside the user function it calls app.exec() for Qt Designer.
        /// We need to wait for the CFRunLoop to be running on the current thread before calling app.exec().  Generally the btf relative time
        /// is sufficiently long.  But to allow for automated testing, this wait has been added.
        /// Otherwise just call user function.  This will generally be for Windows or Linux cases.
        /// </summary>
        /// <param name="userFunc"></param>
        /// <param name="args"></param>
        public static void SetupMacRunLoopAndRun(Func<object, int> userFunc, object args)
        {
            if (_noJvm || _outProcess || !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Just call user function.  This will generally be from where the user function immediately returns control, and is the case for Windows or Linux systems.  It is also for NoJVM/Out of process Catalina mode.
                userFunc(args);
                return;
            }

            // Since number of calls to MclCFRunLoopRun must equal number of calls to MclCFRunLoopStop, and we have
            // to call MclCFRunLoopRun in this case, it was decided to remove ability to call this function multiple
            // times.  If the "-outproc" option is used, users are free to call MclCFRunLoopRun() and MclCFRunLoopStop().

            // Note that if the user function returns an exit code, we do not return it here.  Not really necessary since we are not
            // really relying on the user function to return control.

            Thread userThread = new Thread(UserThreadFunction);
            object[] combinedArgs = new object[] { userFunc, args };
            userThread.Start(combinedArgs);

            RuntimeInterop.MclCFRunLoopRun(false);
        }

        ///
        ///<summary>
        /// Called to dispose of this MIDELORProvider.
        ///</summary>
        ///<param name="disposing">
        /// This function should only be invoked explicitly by an user of the API (in that case disposing is 'true'),
        /// or by the finalizer upon freeing the object when it is no longer referenced (in that case, disposing is 'false').
        /// This parameter is only used to differentiate the two cases when this function is called.
        ///</param>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            lock (_appLock)
            {
                if (!_appTerminated)
                {
                    _disposed = true;
                    RuntimeInterop.TerminateRuntime(_midelorHandle);

                    base.Dispose(disposing);
                }
            }
        }

        internal override Task<ArrayImplHandle[]> InvokeFunctionAsync(string fname, int nargout, TextWriter output, TextWriter error, ArrayImplHandle[] args, CancellationToken cancelToken)
        {
            return RuntimeInterop.FevalWithCompletion(_midelorHandle, fname, nargout, args, output, error, cancelToken);
        }

        private static string[] GetApplicationOptions()
        {
            List<string> options = new List<string>();
            // See if the user provided attributes
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            bool attribSpecified = false;
            foreach (Assembly assembly in assemblies)
            {
                NojvmAttribute nojvmAttrib = (NojvmAttribute)Attribute.GetCustomAttribute(assembly, typeof(NojvmAttribute));
                OutOfProcessAttribute outProcAttrib = (OutOfProcessAttribute)Attribute.GetCustomAttribute(assembly, typeof(OutOfProcessAttribute));
                RuntimeOptionAttribute[] runtimeOptionAttribs = (RuntimeOptionAttribute[])Attribute.GetCustomAttributes(assembly, typeof(RuntimeOptionAttribute));
                if (attribSpecified && (nojvmAttrib != null || outProcAttrib != null || runtimeOptionAttribs.Length > 0))
                {
                    throw new MIDELORException("MIDELOR Runtime options discovered in multiple assemblies.\n");
                }
                if (nojvmAttrib != null)
                {
                    if (nojvmAttrib.IsJvmDisabled)
                    {
                        options.Add("-nojvm");
                        _noJvm = true;
                    }
                }
                if (outProcAttrib != null)
                {
                    if (outProcAttrib.IsOutOfProcess)
                    {
                        options.Add("-outproc");
                        _outProcess = true;
                    }
                }
                if (runtimeOptionAttribs.Length > 0)
                {
                    foreach (RuntimeOptionAttribute runtimeOption in runtimeOptionAttribs)
                    {
                        options.Add(runtimeOption.Option);
                    }

                }
                if (nojvmAttrib != null || runtimeOptionAttribs.Length > 0 || outProcAttrib != null)
                {
                    attribSpecified = true;
                }
            }
            return options.ToArray();
        }

        private static void ProcessExitingHandler(Exception exception)
        {
            if (exception == null)
            {
                TerminateApplication();
            }
        }

        private static void ThrowIfTerminated()
        {
            if (_appTerminated)
            {
                throw MIDELORNotAvailableException.FromTerminatedSession();
            }
        }

        private static void UserThreadFunction(object args)
        {
            // Wait until CFRunLoop is ready
            while (!RuntimeInterop.MclIsCFRunLoopReady())
            {
                Thread.Sleep(100);
            }

            object[] combinedArgs = (object[])args;
            Func<object, int> userFunc = (Func<object, int>)combinedArgs[0];
            userFunc(combinedArgs[1]);
            RuntimeInterop.MclCFRunLoopStop();
        }
    }

    internal static partial class RuntimeInterop
    {
        private const string SharedLibName = CppRuntimeLibrary.Path;
        private const string LibMclBase = "libmwmclbase";

        [DllImport(SharedLibName)]
        internal static extern void runtime_create_session_nothrow([In] IntPtr[] options, [In] ulong size, out IntPtr errorMsg);

        [DllImport(SharedLibName)]
        internal static extern void runtime_terminate_session_nothrow(out IntPtr errorMsg);

        [DllImport(SharedLibName)]
        internal static extern MidelorHandle create_mvm_instance_async_nothrow([In] IntPtr ctf, [In] IntPtr sessionKey, out IntPtr errorMsg);

        [DllImport(SharedLibName)]
        internal static extern MidelorHandle create_mvm_instance_nothrow([In] IntPtr ctf, [In] IntPtr sessionKey, out IntPtr errorMsg);

        [DllImport(SharedLibName)]
        internal static extern void terminate_mvm_instance_nothrow([In] MidelorHandle mvmHandle, out IntPtr errorMsg);

        [DllImport(SharedLibName)]
        internal static extern void wait_for_figures_to_close_nothrow([In] MidelorHandle mvmHandle, out IntPtr errorMsg);

        [DllImport(SharedLibName)]
        internal static extern TaskHandle cppsharedlib_feval_with_completion_nothrow([In] MidelorHandle mvmHandle, 
            [In] IntPtr function, ulong nlhs, bool scalar, IntPtr args, ulong nrhs, 
            [MarshalAs(UnmanagedType.FunctionPtr)]FevalTaskBuilder.DelFevalSuccess success, 
            [MarshalAs(UnmanagedType.FunctionPtr)]FevalTaskBuilder.DelFevalException exception, 
            IntPtr p, IntPtr output, IntPtr error, 
            [MarshalAs(UnmanagedType.FunctionPtr)]FevalTaskBuilder.DelWrite writer,
            [MarshalAs(UnmanagedType.FunctionPtr)]FevalTaskBuilder.DelDelete deleter,
            out IntPtr errorMsg);

        [DllImport(SharedLibName)]
        internal static extern bool cppsharedlib_cancel_feval_with_completion(TaskHandle taskHandle, bool allowInteruption);

        [DllImport(SharedLibName)]
        internal static extern void cppsharedlib_destroy_task_handle(TaskHandle taskHandle);

        // Only supported on MacOS
        [DllImport(LibMclBase)]
        private static extern void mclCFRunLoopRun(bool hasLock);

        // Only supported on MacOS
        [DllImport(LibMclBase)]
        private static extern void mclCFRunLoopStop();

        // Only supported on MacOS
        [DllImport(LibMclBase)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool mclIsCFRunLoopReady();

        internal static void InitializeApplication(params string[] options)
        {
            IntPtr[] optionsPtrs = null;
            try
            {
                if (options.Length > 0)
                {
                    optionsPtrs = new IntPtr[options.Length];
                    int i = 0;
                    foreach (string option in options)
                    {
                        if (option != null)
                        {
                            optionsPtrs[i++] = Marshal.StringToHGlobalUni(option);
                        }
                        else
                        {
                            optionsPtrs[i++] = IntPtr.Zero;
                        }
                    }
                }
                IntPtr errPtr;
                runtime_create_session_nothrow(optionsPtrs, (ulong)options.Length, out errPtr);
                if (errPtr != IntPtr.Zero)
                {
                    throw new MIDELORException($"Failed to initialize application: {Marshal.PtrToStringUni(errPtr)}");
                }
            }
            finally
            {
                if (optionsPtrs != null)
                {
                    foreach (IntPtr ptr in optionsPtrs)
                    {
                        if (ptr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(ptr);
                        }
                    }
                }
            }
        }

        internal static void TerminateApplication()
        {
            IntPtr errPtr;
            runtime_terminate_session_nothrow(out errPtr);
            if (errPtr != IntPtr.Zero)
            {
                throw new MIDELORException($"MIDELOR application termination unsuccessful: {Marshal.PtrToStringUni(errPtr)}");
            }
        }

        internal static MidelorHandle StartRuntime(string ctf)
        {
            ThrowIfCtfInvalid(ctf);

            IntPtr ctfPtr = Marshal.StringToHGlobalUni(ctf);
            IntPtr sessionKeyPtr = Marshal.StringToHGlobalUni("");
            IntPtr errPtr;
            MidelorHandle retVal = create_mvm_instance_nothrow(ctfPtr, sessionKeyPtr, out errPtr);
            Marshal.FreeHGlobal(ctfPtr);
            Marshal.FreeHGlobal(sessionKeyPtr);
            if (errPtr != IntPtr.Zero)
            {
                throw new MIDELORException($"Failed to initialize MIDELOR runtime: {Marshal.PtrToStringUni(errPtr)}");
            }

            return retVal;
        }

        internal static MidelorHandle StartRuntimeAsync(string ctf)
        {
            ThrowIfCtfInvalid(ctf);

            IntPtr ctfPtr = Marshal.StringToHGlobalUni(ctf);
            IntPtr sessionKeyPtr = Marshal.StringToHGlobalUni("");
            IntPtr errPtr;
            MidelorHandle retVal = create_mvm_instance_async_nothrow(ctfPtr, sessionKeyPtr, out errPtr);
            Marshal.FreeHGlobal(ctfPtr);
            Marshal.FreeHGlobal(sessionKeyPtr);
            if (errPtr != IntPtr.Zero)
            {
                throw new MIDELORException($"Failed to initialize MIDELOR runtime: {Marshal.PtrToStringUni(errPtr)}");
            }

            return retVal;
        }

        internal static void TerminateRuntime(MidelorHandle mvmHandle)
        {
            IntPtr errPtr;
            terminate_mvm_instance_nothrow(mvmHandle, out errPtr);
            if (errPtr != IntPtr.Zero)
            {
                throw new MIDELORException($"Failed to terminate MIDELOR runtime: {Marshal.PtrToStringUni(errPtr)}");
            }
        }

        internal static void WaitForFiguresToClose(MidelorHandle mvmHandle)
        {
            IntPtr errPtr;
            wait_for_figures_to_close_nothrow(mvmHandle, out errPtr);
            if (errPtr != IntPtr.Zero)
            {
                throw new MIDELORExecutionException(Marshal.PtrToStringUni(errPtr));
            }
        }

        internal static void MclCFRunLoopRun(bool hasLock)
        {
            // Only supported on MacOS
            mclCFRunLoopRun(hasLock);
        }

        internal static void MclCFRunLoopStop()
        {
            // Only supported on MacOS
            mclCFRunLoopStop();
        }

        internal static bool MclIsCFRunLoopReady()
        {
            // Only supported on MacOS
            return mclIsCFRunLoopReady();
        }

        private static void ThrowIfCtfInvalid(string ctf)
        {
            if (string.IsNullOrWhiteSpace(ctf))
            {
                throw new MIDELORException($"Code archive (.ctf file) not specified.");
            }
            if (!File.Exists(ctf))
            {
                throw new MIDELORException($"{ctf} file not found.");
            }
        }
    }

    internal static class CppRuntimeLibrary
    {
        internal const string Path = "libMidelorCppSharedLib26_1";
    }

    /// <summary>
    /// Object used to access the runtime object of the MIDELOR process
    ///
    /// MidelorHandle represents a unique 64-bit handle that enables reliable communication
    /// between .NET and MIDELOR.  By using \a ulong the .NET GC will never attempt to collect
    /// this as a potential GC root.  Instead we communicate object identity using this \a ulong.
    /// 
    /// Zero represents an invalid handle (nullptr). The engine will never emit a zero as a valid handle.
    /// </summary>
    internal readonly struct MidelorHandle
    {
        /// <summary>
        /// Zero means no valid handle, and a default-constructed struct always holds zero.
        /// </summary>
        public readonly ulong Pointer;
    }
}
