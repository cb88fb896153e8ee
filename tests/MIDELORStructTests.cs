/*
 * Tests MIDELORStruct built from name and value pairs: reading fields back through conversions,
 * equality that ignores the order of fields, and refusal of invalid or repeated field names.
 */
using System;
using MathWorks.MIDELOR.Types;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    public class MIDELORStructTests
    {
        [Fact]
        public void Constructor_FieldsReadBackFromEngineArray()
        {
            var s = new MIDELORStruct(("a", 1.0), ("b", "text"));

            // Conversion to MIDELORStruct[] yields a single element whose fields can be read
            // through dynamic member access.
            var elements = (MIDELORStruct[])Convert.ChangeType(s, typeof(MIDELORStruct[]));
            dynamic element = Assert.Single(elements);
            Assert.Equal(1.0, (double)element.a);
            Assert.Equal("text", (string)element.b);

            // Cast through dynamic to Array, the struct becomes a two-dimensional array read at
            // (0, 0), and its field names keep their construction order.
            Array asArray = (Array)(dynamic)s;
            dynamic first = asArray.GetValue(0, 0);
            Assert.Equal(new[] { "a", "b" }, ((MIDELORStruct)first).GetFieldNames());
        }

        [Fact]
        public void Equality_ComparesFieldNamesAndValues()
        {
            var s = new MIDELORStruct(("a", 1.0), ("b", "text"));

            // Swapping the order of the pairs changes neither Equals nor GetHashCode, but changing
            // a value does.
            Assert.Equal(new MIDELORStruct(("b", "text"), ("a", 1.0)), s);
            Assert.Equal(new MIDELORStruct(("b", "text"), ("a", 1.0)).GetHashCode(), s.GetHashCode());
            Assert.NotEqual(new MIDELORStruct(("a", 2.0), ("b", "text")), s);
        }

        [Fact]
        public void Constructor_RefusesBadOrRepeatedNames()
        {
            var invalid = Assert.Throws<ArgumentException>(() => new MIDELORStruct(("a-b", 1.0)));
            Assert.Contains("a-b", invalid.Message);
            var repeated = Assert.Throws<ArgumentException>(() => new MIDELORStruct(("a", 1.0), ("a", 2.0)));
            Assert.Contains("duplicate", repeated.Message);
        }
    }
}
