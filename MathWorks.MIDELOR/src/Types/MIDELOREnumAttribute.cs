using System;

namespace MathWorks.MIDELOR.Types
{
    /// <summary>
    /// The class can be associated with a MIDELOR Type with the string name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false)]
    public class MIDELOREnumAttribute : Attribute
    {
        /// <summary>
        /// Name set once by the constructor and not changed afterwards.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MIDELOREnumAttribute"/> class.
        /// </summary>
        /// <param name="name">The MIDELOR type.</param>
        public MIDELOREnumAttribute(string name)
        {
            // Stored as given without validation.
            Name = name;
        }
    }
}
