/*
 * Tests how RunOptions shapes calls on the shared fixture runtime. It covers writers for output
 * and error text, Task<object> results for asynchronous or cancellable calls, cancellation, calls
 * with nargout 0, and how engine errors become MIDELORExecutionException messages.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    /// <summary>
    /// RunOptions and execution errors, through calls on the shared runtime.
    /// </summary>
    [Collection(RuntimeCollection.Name)]
    public class RuntimeCallTests
    {
        /// <summary>
        /// Dynamic, so any member name is sent as a function call on the runtime.
        /// </summary>
        private readonly dynamic _midelor;

        public RuntimeCallTests(RuntimeFixture fixture) => _midelor = fixture.Runtime;

        [Fact]
        public void Writers_ReceiveTheTextOfDispAndWarning()
        {
            var output = new StringWriter();
            var error = new StringWriter();
            // One options object serves all three calls, so each writer collects text in call
            // order.
            var options = new RunOptions(output, error, nargout: 0);

            _midelor.disp(options, "shown");
            _midelor.disp(options, new double[,] { { 1, 2.5 }, { 3, 4 } });
            _midelor.warning(options, "careful");

            // The matrix is printed row by row with single spaces and "\n" line ends. The warning
            // goes only to the error writer, prefixed with "Warning: ".
            Assert.Equal("shown\n1 2.5\n3 4\n", output.ToString());
            Assert.Equal("Warning: careful\n", error.ToString());
        }

        [Fact]
        public async Task Async_GivesATaskOfTheResult()
        {
            // With async set, the call returns Task<object> instead of a converted value, so the
            // awaited result still needs a cast.
            Task<object> task = _midelor.plus(new RunOptions(async: true), 1.0, 2.0);
            Assert.Equal(3.0, (double)(dynamic)await task);
        }

        [Fact]
        public async Task Pause_CancelledByItsToken_EndsAsACancelledTask()
        {
            using var cancel = new CancellationTokenSource();
            // A token in RunOptions also gives a Task<object>. Cancelling after 100 ms cuts the
            // 60-second pause, and the task ends canceled rather than faulted.
            Task<object> task = _midelor.pause(new RunOptions(cancel.Token, nargout: 0), 60.0);
            cancel.CancelAfter(TimeSpan.FromMilliseconds(100));

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
            Assert.True(task.IsCanceled);
        }

        [Fact]
        public void NargoutZero_GivesNoOutputToConvert()
        {
            dynamic result = _midelor.disp(new RunOptions(TextWriter.Null, TextWriter.Null, nargout: 0), "x");
            // The call itself succeeds; only converting its empty result throws.
            var error = Assert.Throws<InvalidCastException>(() => (double)result);
            Assert.Equal("The MIDELOR function did not return any outputs.", error.Message);
        }

        [Fact]
        public void Plus_OnMismatchedSizes_RaisesTheEngineError()
        {
            var error = Assert.Throws<MIDELORExecutionException>(
                () => _midelor.plus(new[] { 1.0, 2.0 }, new[] { 1.0, 2.0, 3.0 }));
            // The message starts with the engine's error identifier, a colon and then the text.
            Assert.StartsWith("MIDELOR:sizeDimensionsMustMatch: Arrays have incompatible sizes", error.Message);
        }

        [Fact]
        public void Error_WithAStruct_ReportsEachStackFrame()
        {
            // The struct's stack frames come out innermost first, each as a line "Error in name
            // (line n) in file: path" after "identifier: message". The double 3.0 is printed as 3.
            var s = new
            {
                identifier = "test:failed",
                message = "It failed.",
                stack = new[]
                {
                    new { File = "/code/inner.m", Name = "inner", Line = 3.0 },
                    new { File = "/code/outer.m", Name = "outer", Line = 12.0 },
                },
            };

            var error = Assert.Throws<MIDELORExecutionException>(() => _midelor.error(new RunOptions(nargout: 0), s));

            Assert.Equal("test:failed: It failed.\n" +
                         "Error in inner (line 3) in file: /code/inner.m\n" +
                         "Error in outer (line 12) in file: /code/outer.m\n", error.Message);
        }
    }
}
