/*
 * xUnit tests for the fixture classes in the UnitTest interface namespace: delegate invokers must
 * carry ref and out values back to the caller, raising an event must run each handler once per
 * attachment and let a handler's exception escape, and factory methods must return arrays of set
 * shapes. Each test builds its own objects, so no state is shared.
 */
using System;
using MathWorks.MIDELOR.Interface.UnitTest;
using Xunit;

namespace MathWorks.MIDELOR.Tests
{
    public class UnitTestFixtureTests
    {
        [Fact]
        public void DelegateClass_RefAndOutValuesFlowBackToCaller()
        {
            double x = 1;
            DelegateClass.invoke_void_doubleByRef((ref double v) => v *= 3, ref x);
            DelegateClass.invoke_void_stringOut((out string s) => s = "out", out string outString);
            double xRef = 0;
            string yRef = null;
            DelegateClass.invoke_void_double_string_doubleByRef_stringByRef(
                (double a, string b, ref double ar, ref string br) => { ar = a; br = b; }, 5, "five", ref xRef, ref yRef);
            double y = 2;
            // Traced: y starts at 2, the lambda raises it to 3 and returns 30, so the asserts
            // below check both the updated y and the passed-through return value.
            double result = DelegateClass.invoke_double_doubleByRef((ref double v) => { v += 1; return v * 10; }, ref y);

            Assert.Equal(3, x);
            Assert.Equal("out", outString);
            Assert.Equal(5, xRef);
            Assert.Equal("five", yRef);
            Assert.Equal(3, y);
            Assert.Equal(30, result);
        }

        [Fact]
        public void EventClass_HandlerAttachedTwice_CountsTwicePerRaise()
        {
            var events = new EventClass();
            events.TheEvent += events.TheEventHandler;
            // Attaching the same handler twice adds two entries to the event, so one raise should
            // count 2.
            events.TheEvent += events.TheEventHandler;

            events.InvokeTheEvent(this);

            Assert.Equal(2, events.TheEventInvokeCount);
        }

        [Fact]
        public void EventClass_ThrowingHandler_ReachesCallerAndStopsLaterHandlers()
        {
            var events = new EventClass();
            // The throwing handler is attached first, so a count of 0 shows the handler after it
            // never ran.
            events.TheEvent += events.TheEventHandlerThrows;
            events.TheEvent += events.TheEventHandler;

            var ex = Assert.Throws<Exception>(() => events.InvokeTheEvent(this));

            Assert.Equal("ERROR", ex.Message);
            Assert.Equal(0, events.TheEventInvokeCount);
        }

        [Fact]
        public void UnitTestClass_JaggedArrayShapes()
        {
            var rect = UnitTestClass.RectJagged4x2x3();
            var nonRect = UnitTestClass.NonRectJagged2D();
            var mixed = UnitTestClass.RectMixed2x3x1();
            var nonRectMixed = UnitTestClass.NonRectMixed3D();

            Assert.Equal(4, rect.Length);
            Assert.All(rect, block => Assert.Equal(new[] { 3, 3 }, Array.ConvertAll(block, row => row.Length)));
            // Checks that the blocks are separate arrays rather than one shared row set.
            Assert.NotSame(rect[0], rect[1]);
            Assert.Equal(new[] { 1, 2 }, Array.ConvertAll(nonRect, row => row.Length));
            Assert.Equal(2, mixed.Length);
            // Each block must be a rank-2 array of 3 by 1.
            Assert.All(mixed, block => Assert.Equal((2, 3, 1), (block.Rank, block.GetLength(0), block.GetLength(1))));
            // The two blocks share a row count but differ in column count.
            Assert.Equal(nonRectMixed[0].GetLength(0), nonRectMixed[1].GetLength(0));
            Assert.NotEqual(nonRectMixed[0].GetLength(1), nonRectMixed[1].GetLength(1));
        }
    }
}
