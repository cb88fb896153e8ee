using System;

namespace MathWorks.MIDELOR.Types
{
    /// <summary>
    /// The class can be associated with a MIDELOR Type with the string name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    public class MIDELORClassAttribute : Attribute
    {
        /// <summary>
        /// Name set once by the constructor; private setter keeps it fixed after attribute
        /// construction.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MIDELORClassAttribute"/> class.
        /// </summary>
        /// <param name="name">The MIDELOR type.</param>
        public MIDELORClassAttribute(string name)
        {
            // Stored as given; no null or format check.
            Name = name;
        }
    }
}
