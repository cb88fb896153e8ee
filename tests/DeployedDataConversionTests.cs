/*
 * Checks that values converted to an engine array by DeployedDataConversion and back come out
 * equal, or come back as the same instance when an object is carried by handle. It also checks how
 * null is handled in each direction.
 */
using System;
using dotnetcli;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    public class DeployedDataConversionTests
    {
        private static object RoundTrip(object value) =>
            DeployedDataConversion.GetObjectFromMxArray(DeployedDataConversion.GetMxArrayFromObject(value));

        [Fact]
        public void ScalarsAndStrings_RoundTrip()
        {
            Assert.Equal(2.5, RoundTrip(2.5));
            Assert.Equal(true, RoundTrip(true));
            Assert.Equal("a\0b", RoundTrip("a\0b"));
            Assert.Same(DBNull.Value, RoundTrip(DBNull.Value));
        }

        [Fact]
        public void Object_IsKeptByHandle()
        {
            var value = new Version(1, 2);
            Assert.Same(value, RoundTrip(value));
        }

        [Fact]
        public void NullPointer_GivesNull_AndNullValue_GivesTheBridgeError()
        {
            // A zero pointer reads back as null, but a null value is refused with a plain
            // Exception whose message mentions null.
            Assert.Null(DeployedDataConversion.GetObjectFromMxArray(IntPtr.Zero));
            var error = Assert.Throws<Exception>(() => DeployedDataConversion.GetMxArrayFromObject(null));
            Assert.Contains("null", error.Message);
        }
    }
}
