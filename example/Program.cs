using System;
using System.IO;
using MathWorks.MIDELOR.Runtime;
using MathWorks.MIDELOR.Types;

// Starts the runtime on the archive beside the program, adds two arrays with plus and prints a
// line through disp.
string archive = Path.Combine(AppContext.BaseDirectory, "example.ctf");
using (dynamic runtime = MIDELORRuntime.StartMIDELOR(archive))
{
    double[] sum = runtime.plus(new[] { 1.0, 2.0, 3.0 }, new[] { 10.0, 20.0, 30.0 });
    Console.WriteLine($"plus([1 2 3], [10 20 30]) = [{string.Join(" ", sum)}]");

    runtime.disp(new RunOptions(nargout: 0), "Hello from disp.");
}
