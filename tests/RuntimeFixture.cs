using System;
using System.IO;
using MathWorks.MIDELOR.Runtime;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    /// <summary>
    /// One runtime started on a placeholder archive, shared by the tests of the Runtime collection.
    /// </summary>
    public sealed class RuntimeFixture : IDisposable
    {
        public string Archive { get; } = Path.Combine(AppContext.BaseDirectory, "tests.ctf");

        public MIDELORRuntime Runtime { get; }

        public RuntimeFixture()
        {
            File.WriteAllText(Archive, "Placeholder code archive: the runtime stand-in does not read it.\n");
            Runtime = MIDELORRuntime.StartMIDELOR(Archive);
        }

        public void Dispose() => Runtime.Dispose();
    }

    [CollectionDefinition(Name)]
    public class RuntimeCollection : ICollectionFixture<RuntimeFixture>
    {
        public const string Name = "Runtime";
    }
}
