/*
 * Tests how engine objects, structs, enums and dictionaries travel through calls on the shared
 * runtime. Here deal returns its inputs, and Counter builds a handle object whose Count grows with
 * increment. The tests check that handles keep their identity across calls and that member access
 * works on handle objects only. They also check how types marked MIDELORClass or MIDELOREnum map
 * to engine names.
 */
using System;
using System.Collections.Generic;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    /// <summary>
    /// Both enums map to the engine enum "Color". Shade has a Violet member that Color lacks, which
    /// the enum test relies on.
    /// </summary>
    [MIDELOREnum("Color")]
    public enum Color { Red, Green, Blue }

    [MIDELOREnum("Color")]
    public enum Shade { Red, Violet }

    /// <summary>
    /// A class as the code generator writes it: the engine object in the private field _objrep.
    /// </summary>
    [MIDELORClass("Counter")]
    public class GeneratedCounter
    {
        private readonly MIDELORObject _objrep;

        private GeneratedCounter(MIDELORObject objrep) => _objrep = objrep;

        /// <summary>
        /// These two explicit conversions are the only way between a GeneratedCounter and its
        /// MIDELORObject.
        /// </summary>
        public static explicit operator GeneratedCounter(MIDELORObject objrep) => new GeneratedCounter(objrep);

        public static explicit operator MIDELORObject(GeneratedCounter counter) => counter._objrep;
    }

    /// <summary>
    /// Engine objects, structs, enums and dictionaries through function calls.
    /// </summary>
    [Collection(RuntimeCollection.Name)]
    public class RuntimeObjectTests
    {
        private readonly dynamic _midelor;

        public RuntimeObjectTests(RuntimeFixture fixture) => _midelor = fixture.Runtime;

        [Fact]
        public void HandleObject_PropertiesAndMethodsReachTheEngine()
        {
            // Counter(5) plus increment by 2 gives 7, whether increment is called as a function or
            // as a method. Setting Count to 10 and adding 1 gives 11.
            dynamic counter = _midelor.Counter(5.0);

            Assert.Equal(7.0, (double)_midelor.increment(counter, 2.0));
            Assert.Equal(7.0, (double)counter.Count);
            counter.Count = 10.0;
            Assert.Equal(11.0, (double)counter.increment(1.0));

            // An unknown property is reported by the engine as a MIDELORExecutionException, not as
            // a .NET missing-member error.
            var error = Assert.Throws<MIDELORExecutionException>(() => counter.Missing);
            Assert.Contains("Unrecognized property 'Missing' for class 'Counter'.", error.Message);
        }

        [Fact]
        public void HandleObjectArray_KeepsEachHandle()
        {
            MIDELORObject first = _midelor.Counter(1.0);
            MIDELORObject second = _midelor.Counter(2.0);

            // Incrementing back[1] also changes second (2 + 10 = 12), so the returned array refers
            // to the same engine objects, while back[0] keeps its 1.
            MIDELORObject[] back = _midelor.deal(new[] { first, second });
            _midelor.increment(back[1], 10.0);

            Assert.Equal(2, back.Length);
            Assert.Equal(1.0, (double)((dynamic)back[0]).Count);
            Assert.Equal(12.0, (double)((dynamic)second).Count);
        }

        [Fact]
        public void MemberAccess_RefusedOnValueObjectsAndPlainArrays()
        {
            dynamic dictionary = _midelor.deal(new Dictionary<string, double> { ["a"] = 1 });
            // Setting a member on a dictionary result is refused. Reading one from a plain double
            // is refused too, with a message naming the engine class.
            Assert.Throws<InvalidOperationException>(() => dictionary.Count = 2.0);

            dynamic plain = _midelor.deal(1.0);
            var error = Assert.Throws<InvalidOperationException>(() => plain.Count);
            Assert.Equal("Accessing properties and methods not supported for MIDELOR double.", error.Message);
        }

        [Fact]
        public void GeneratedClass_AsScalarAndArray()
        {
            // A result is first taken as MIDELORObject and then turned into GeneratedCounter by
            // its explicit operator.
            var counter = (GeneratedCounter)(MIDELORObject)_midelor.Counter(3.0);

            // The result of deal converts straight to GeneratedCounter and GeneratedCounter[]. The
            // increment gives 3 + 1 = 4, which array[1] then shows as its Count.
            GeneratedCounter back = _midelor.deal(counter);
            Assert.Equal(4.0, (double)_midelor.increment((MIDELORObject)back, 1.0));

            GeneratedCounter[] array = _midelor.deal(new[] { counter, back });
            Assert.Equal(2, array.Length);
            Assert.Equal(4.0, (double)((dynamic)(MIDELORObject)array[1]).Count);
        }

        [Fact]
        public void Struct_AndAnonymousObject_ReadBackByFieldAndMember()
        {
            MIDELORStruct s = _midelor.deal(new MIDELORStruct(("a", 1.0), ("b", "text")));
            // Fields are reached both through GetField and through dynamic member access. An
            // anonymous object arrives as a struct whose fields are its member names.
            Assert.Equal(1.0, (double)(dynamic)s.GetField("a"));
            Assert.Equal("text", (string)((dynamic)s).b);

            dynamic anonymous = _midelor.deal(new { x = 2.0, name = "n" });
            Assert.Equal(2.0, (double)anonymous.x);
            Assert.Equal("n", (string)anonymous.name);

            Assert.Throws<MissingFieldException>(() => s.GetField("missing"));
        }

        [Fact]
        public void StructArray_RoundTrips_WhenItsElementsShareFields()
        {
            // Elements with the same field names round-trip as a struct array; elements with
            // different field names are refused with InvalidCastException.
            var structs = new[] { new MIDELORStruct(("a", 1.0)), new MIDELORStruct(("a", 2.0)) };

            MIDELORStruct[] back = _midelor.deal(structs);
            Assert.Equal(new[] { 1.0, 2.0 }, Array.ConvertAll(back, s => (double)((dynamic)s).a));

            var mixed = new[] { new MIDELORStruct(("a", 1.0)), new MIDELORStruct(("b", 2.0)) };
            Assert.Throws<InvalidCastException>(() => _midelor.deal(mixed));
        }

        [Fact]
        public void Enum_AsScalarAndArray_AndAMemberTheNetEnumLacks()
        {
            // Members travel by name. Shade.Violet comes back as an engine Color value that the
            // cast to Color refuses.
            Assert.Equal(Color.Green, (Color)_midelor.deal(Color.Green));
            Assert.Equal(new[] { Color.Blue, Color.Red }, (Color[])_midelor.deal(new[] { Color.Blue, Color.Red }));

            dynamic violet = _midelor.deal(Shade.Violet);
            var error = Assert.Throws<InvalidCastException>(() => (Color)violet);
            Assert.Equal("Violet is not part of the Color enum.", error.Message);
        }

        [Fact]
        public void Dictionaries_RoundTrip()
        {
            var numbers = new Dictionary<string, double> { ["one"] = 1, ["two"] = 2 };
            // Dictionaries with string keys round-trip with double or object values, and an empty
            // one comes back empty.
            Assert.Equal(numbers, (Dictionary<string, double>)_midelor.deal(numbers));

            var objects = new Dictionary<string, object> { ["n"] = 3.0, ["s"] = "text" };
            var back = (Dictionary<string, object>)_midelor.deal(objects);
            Assert.Equal(3.0, (double)(dynamic)back["n"]);
            Assert.Equal("text", (string)(dynamic)back["s"]);

            Assert.Empty((Dictionary<string, double>)_midelor.deal(new Dictionary<string, double>()));
        }

        [Fact]
        public void Dictionary_WithAnUnsupportedKeyType_IsRefused()
        {
            // A DateTime key type is refused with an InvalidCastException naming the type.
            var error = Assert.Throws<InvalidCastException>(
                () => _midelor.deal(new Dictionary<DateTime, double> { [DateTime.MinValue] = 1 }));
            Assert.Equal("Conversion of .NET type System.DateTime as keys in a dictionary is not supported.", error.Message);
        }
    }
}
