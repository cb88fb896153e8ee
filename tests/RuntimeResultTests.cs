/*
 * Tests how arguments become engine values and how results convert back according to the target
 * type of the assignment or cast. It covers scalars, int widening, empty arrays and complex
 * numbers. It also covers vectors, matrices and arrays of three and four dimensions, whose
 * column-major order must be rearranged. The rest handles strings, char and cell arrays, several
 * outputs as value tuples, named arguments and dotted function names.
 */
using System;
using System.Linq;
using System.Numerics;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    /// <summary>
    /// Values sent to the runtime and converted back: deal returns its inputs, plus computes a new
    /// column-major array.
    /// </summary>
    [Collection(RuntimeCollection.Name)]
    public class RuntimeResultTests
    {
        private readonly dynamic _midelor;

        public RuntimeResultTests(RuntimeFixture fixture) => _midelor = fixture.Runtime;

        [Fact]
        public void Scalars_DoubleCharAndBool()
        {
            Assert.Equal(2.5, (double)_midelor.deal(2.5));
            Assert.Equal('x', (char)_midelor.deal('x'));
            Assert.True((bool)_midelor.deal(true));
        }

        [Fact]
        public void Int32_WidensToLong()
        {
            // An int argument reads back as a long: -7 becomes -7L.
            long value = _midelor.deal(-7);
            Assert.Equal(-7L, value);
        }

        [Fact]
        public void EmptyArray_ReadsAsNullable()
        {
            // An empty double array reads as null when the target is double?.
            double? value = _midelor.deal(new double[0]);
            Assert.Null(value);
        }

        [Fact]
        public void Complex_RoundTrips()
        {
            Complex value = _midelor.deal(new Complex(1.5, -2));
            Assert.Equal(new Complex(1.5, -2), value);
        }

        [Fact]
        public void Vector_ReadsAsOneDimensionalArray()
        {
            // The scalar is added to each element, 1 + 10 = 11 and so on, and the vector result
            // reads as a one-dimensional array.
            double[] sum = _midelor.plus(new[] { 1.0, 2.0, 3.0 }, 10.0);
            Assert.Equal(new[] { 11.0, 12.0, 13.0 }, sum);
        }

        [Fact]
        public void Matrix_KeepsItsRowMajorCopy()
        {
            var matrix = new double[,] { { 1, 2, 3 }, { 4, 5, 6 } };
            double[,] back = _midelor.deal(matrix);
            Assert.Equal(matrix, back);
        }

        [Fact]
        public void ThreeDimensionalSum_IsReorderedFromColumnMajor()
        {
            // Each index sits in its own digit, so x[1,2,3] = 123 and sum[1,2,3] must be 246. Any
            // element placed wrongly by the column-major reorder shows a different value.
            var x = new double[2, 3, 4];
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 4; k++)
                        x[i, j, k] = 100 * i + 10 * j + k;

            double[,,] sum = _midelor.plus(x, x);

            Assert.Equal(new[] { 2, 3, 4 }, new[] { sum.GetLength(0), sum.GetLength(1), sum.GetLength(2) });
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 4; k++)
                        Assert.Equal(2 * x[i, j, k], sum[i, j, k]);
        }

        [Fact]
        public void FourDimensionalSum_IsReorderedFromColumnMajor()
        {
            // The same check with four digits: x[1,2,1,1] = 1211, so sum[1,2,1,1] must be 1211.5.
            var x = new double[2, 3, 2, 2];
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 2; k++)
                        for (int l = 0; l < 2; l++)
                            x[i, j, k, l] = 1000 * i + 100 * j + 10 * k + l;

            double[,,,] sum = _midelor.plus(x, 0.5);

            Assert.Equal(new[] { 2, 3, 2, 2 }, Enumerable.Range(0, 4).Select(sum.GetLength));
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 2; k++)
                        for (int l = 0; l < 2; l++)
                            Assert.Equal(x[i, j, k, l] + 0.5, sum[i, j, k, l]);
        }

        [Fact]
        public void ArrayAbove8KB_IsCopiedWhole()
        {
            // 3000 doubles take 24000 bytes, well above 8192, and every one must come back
            // increased by 1.
            double[] values = Enumerable.Range(0, 3000).Select(i => (double)i).ToArray();
            double[] sum = _midelor.plus(values, 1.0);
            Assert.Equal(values.Select(v => v + 1), sum);
        }

        [Fact]
        public void Strings_WithAMissingElement()
        {
            Assert.Equal("text", (string)_midelor.deal("text"));
            // A null element in a string array comes back as null in the same position.
            string[] back = _midelor.deal(new[] { "a", null, "c" });
            Assert.Equal(new[] { "a", null, "c" }, back);
        }

        [Fact]
        public void CharArray_ReadsAsString()
        {
            Assert.Equal("chars", (string)_midelor.deal("chars".ToCharArray()));
        }

        [Fact]
        public void CellOfCharRows_ReadsAsStringArray()
        {
            // Char rows of different lengths (2 and 3) in a cell read back as a string array.
            string[] back = _midelor.deal(new object[] { "ab".ToCharArray(), "cde".ToCharArray() });
            Assert.Equal(new[] { "ab", "cde" }, back);
        }

        [Fact]
        public void ObjectArray_RoundTripsThroughACell()
        {
            // An object array goes over as a cell; its elements come back needing a cast through
            // dynamic.
            object[] back = _midelor.deal(new object[] { 1.0, "two" });
            Assert.Equal(1.0, (double)(dynamic)back[0]);
            Assert.Equal("two", (string)(dynamic)back[1]);
        }

        [Fact]
        public void SeveralOutputs_FillAValueTupleOfTheSameCount()
        {
            (double, string) two = _midelor.deal(new RunOptions(nargout: 2), 1.0, "b");
            // nargout sets how many outputs are returned, and the tuple must have the same count.
            // Nine outputs still fill a single nine-element tuple.
            Assert.Equal((1.0, "b"), two);

            (double, double, double, double, double, double, double, double, double) nine =
                _midelor.deal(new RunOptions(nargout: 9), 1.0, 2.0, 3.0, 4.0, 5.0, 6.0, 7.0, 8.0, 9.0);
            Assert.Equal((1.0, 2.0, 3.0, 4.0, 5.0, 6.0, 7.0, 8.0, 9.0), nine);

            var wrong = Assert.Throws<InvalidCastException>(() =>
            {
                (double, double) pair = _midelor.deal(new RunOptions(nargout: 3), 1.0, 2.0, 3.0);
            });
            // Three outputs into a pair are refused, with a message naming the count of 3.
            Assert.Contains("3 MIDELOR outputs", wrong.Message);
        }

        [Fact]
        public void NamedArguments_ArriveAsNameValuePairs()
        {
            (double, string, double) outputs = _midelor.deal(new RunOptions(nargout: 3), 1.0, x: 2.0);
            // The named argument x: 2.0 arrives as the string "x" followed by its value, so deal
            // sees the three inputs 1.0, "x" and 2.0.
            Assert.Equal((1.0, "x", 2.0), outputs);
        }

        [Fact]
        public void PackageQualifiedName_IsCalledWhole()
        {
            // Chained member access builds the single dotted name pkg.sub.f and calls it whole.
            var error = Assert.Throws<MIDELORExecutionException>(() => _midelor.pkg.sub.f());
            Assert.StartsWith("MIDELOR:UndefinedFunction: Unrecognized function or variable 'pkg.sub.f'.", error.Message);
        }
    }
}
