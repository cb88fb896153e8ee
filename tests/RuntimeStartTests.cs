/*
 * Tests starting, using and ending runtimes: StartMIDELOR and StartMIDELORAsync on the fixture's
 * archive, refusal of blank or missing archive paths, the Mac run-loop helper, and
 * TerminateApplication. Termination runs through reflection on fresh copies of the runtime
 * assemblies.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Runtime;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    [Collection(RuntimeCollection.Name)]
    public class RuntimeStartTests
    {
        private readonly RuntimeFixture _fixture;

        public RuntimeStartTests(RuntimeFixture fixture) => _fixture = fixture;

        [Fact]
        public void StartMIDELOR_CallsFunctionsUntilDisposed()
        {
            // A second runtime runs on the same archive beside the fixture's. Once disposed, it
            // refuses calls with ObjectDisposedException.
            MIDELORRuntime runtime = MIDELORRuntime.StartMIDELOR(_fixture.Archive);
            dynamic midelor = runtime;

            Assert.Equal(3.0, (double)midelor.plus(1.0, 2.0));
            runtime.WaitForFiguresToClose();
            runtime.Dispose();

            Assert.Throws<ObjectDisposedException>(() => midelor.plus(1.0, 2.0));
        }

        [Fact]
        public void StartMIDELOR_RefusesAnEmptyPathAndAMissingFile()
        {
            // A path of only whitespace counts as not specified, which gives a different message
            // from a missing file.
            var empty = Assert.Throws<MIDELORException>(() => MIDELORRuntime.StartMIDELOR(" "));
            Assert.Equal("Code archive (.ctf file) not specified.", empty.Message);

            string missing = Path.Combine(AppContext.BaseDirectory, "missing.ctf");
            var notFound = Assert.Throws<MIDELORException>(() => MIDELORRuntime.StartMIDELOR(missing));
            Assert.Equal($"{missing} file not found.", notFound.Message);
        }

        [Fact]
        public async Task StartMIDELORAsync_StartsARuntime_ButNotWithACancelledToken()
        {
            using (dynamic runtime = await MIDELORRuntime.StartMIDELORAsync(_fixture.Archive))
            {
                Assert.Equal(5.0, (double)runtime.plus(2.0, 3.0));
            }

            // An already cancelled token makes the start fail with OperationCanceledException or a
            // type derived from it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => MIDELORRuntime.StartMIDELORAsync(_fixture.Archive, new CancellationToken(true)));
        }

        [Fact]
        public void SetupMacRunLoopAndRun_CallsTheFunctionOnThisThread()
        {
            int thread = -1;
            object received = null;

            // The delegate receives the given argument and runs on the calling thread, which the
            // compared thread ids confirm.
            MIDELORRuntime.SetupMacRunLoopAndRun(args =>
            {
                thread = Environment.CurrentManagedThreadId;
                received = args;
                return 0;
            }, "args");

            Assert.Equal(Environment.CurrentManagedThreadId, thread);
            Assert.Equal("args", received);
        }

        /// <summary>
        /// Terminating ends the session for the whole process, so it runs on fresh copies of the
        /// assemblies in their own load context; the runtimes of the other tests keep working.
        /// </summary>
        [Fact]
        public void TerminateApplication_MakesLaterStartsThrow()
        {
            var context = new FreshContext();
            try
            {
                // The name resolves through FreshContext.Load, and NotSame confirms that this is a
                // separate copy of the type.
                Type runtime = context.LoadFromAssemblyName(new AssemblyName("MathWorks.MIDELOR.Runtime"))
                    .GetType("MathWorks.MIDELOR.Runtime.MIDELORRuntime");
                Assert.NotSame(typeof(MIDELORRuntime), runtime);

                runtime.GetMethod("TerminateApplication").Invoke(null, null);
                // Reflection wraps the thrown exception in TargetInvocationException. The inner
                // type is checked by name because it comes from the fresh copy of the assembly.
                var error = Assert.Throws<TargetInvocationException>(
                    () => runtime.GetMethod("StartMIDELOR").Invoke(null, new object[] { _fixture.Archive }));

                Assert.Equal(nameof(MIDELORNotAvailableException), error.InnerException.GetType().Name);
                Assert.Equal("The MIDELOR session has been terminated.", error.InnerException.Message);
            }
            finally
            {
                // Unloading in finally releases the context even when an assertion fails.
                context.Unload();
            }
        }

        private sealed class FreshContext : AssemblyLoadContext
        {
            public FreshContext() : base(isCollectible: true) { }

            /// <summary>
            /// Only the two runtime assemblies are loaded fresh from the base directory. Returning
            /// null for every other name lets the default context resolve it.
            /// </summary>
            protected override Assembly Load(AssemblyName name) =>
                name.Name is "MathWorks.MIDELOR" or "MathWorks.MIDELOR.Runtime"
                    ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                    : null;
        }
    }
}
