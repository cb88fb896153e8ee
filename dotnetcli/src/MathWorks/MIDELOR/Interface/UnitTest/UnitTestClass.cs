/*
 * Declares delegate types for void, double and string returns with plain, ref, out and in
 * parameters. DelegateClass forwards each delegate through a static invoke method, so a caller
 * passes in a delegate and gets back its return value and any ref or out writes. EventClass lets a
 * caller attach handlers and then raise TheEvent with a fresh MyEventArgs; one handler counts
 * calls and the other throws. UnitTestClass offers nullable ref/out, optional and params
 * signatures, plus methods returning fixed jagged and mixed arrays.
 */
using System;

namespace MathWorks.MIDELOR.Interface.UnitTest
{
    // Test calling C# methods from MIDELOR
    public delegate void void_void();
    public delegate double double_void();
    public delegate string string_void();
    public delegate void void_double(double x);
    public delegate void void_string(string x);
    public delegate double double_double(double x);
    public delegate string string_string(string x);
    public delegate void void_doubleByRef(ref double x);
    public delegate void void_doubleOut(out double x);
    public delegate void void_doubleIn(in double x);
    public delegate double double_doubleByRef(ref double x);
    public delegate void void_stringByRef(ref string x);
    public delegate void void_stringIn(in string x);
    public delegate void void_stringOut(out string x);
    public delegate string string_stringByRef(ref string x);
    public delegate void void_double_string_doubleByRef_stringByRef(double x, string y, ref double xRef, ref string yRef);

    public class DelegateClass
    {
        public static void invoke_void_void(void_void f)
        {
            f();
        }
        public static void invoke_void_double(void_double f, double x)
        {
            f(x);
        }
        public static void invoke_void_string(void_string f, string y)
        {
            f(y);
        }
        public static void invoke_void_doubleByRef(void_doubleByRef f, ref double xRef)
        {
            // Because xRef is passed by reference, any write the delegate makes to its parameter
            // lands in the caller's variable.
            f(ref xRef);
        }
        public static void invoke_void_stringByRef(void_stringByRef f, ref string yRef)
        {
            f(ref yRef);
        }
        public static void invoke_void_doubleOut(void_doubleOut f, out double xRef)
        {
            // An out argument is unassigned on entry; the delegate must assign it, and that value
            // becomes the caller's result.
            f(out xRef);
        }
        public static void invoke_void_stringOut(void_stringOut f, out string yRef)
        {
            f(out yRef);
        }
        public static void invoke_void_doubleIn(void_doubleIn f, in double xRef)
        {
            // in passes a read-only reference, so the delegate can read the caller's value but not
            // change it.
            f(in xRef);
        }
        public static void invoke_void_stringIn(void_stringIn f, in string yRef)
        {
            f(in yRef);
        }
        public static double invoke_double_void(double_void f)
        {
            return f();
        }
        public static string invoke_string_void(string_void f)
        {
            return f();
        }
        public static double invoke_double_double(double_double f, double x)
        {
            return f(x);
        }
        public static string invoke_string_string(string_string f, string x)
        {
            return f(x);
        }
        public static double invoke_double_doubleByRef(double_doubleByRef f, ref double x)
        {
            // Both the returned double and any change the delegate makes to x reach the caller.
            return f(ref x);
        }
        public static string invoke_string_stringByRef(string_stringByRef f, ref string x)
        {
            return f(ref x);
        }
        public static void invoke_void_double_string_doubleByRef_stringByRef(void_double_string_doubleByRef_stringByRef f, double x, string y, ref double xRef, ref string yRef)
        {
            // x and y are copies, so only xRef and yRef carry the delegate's changes back to the
            // caller.
            f(x, y, ref xRef, ref yRef);
        }
        public static string StaticMethodReturnString()
        {
            return "static";
        }
        public string InstanceMethodReturnString()
        {
            return "instance";
        }
    }

    // Test adding event handlers to C# methods in MIDELOR 
    public class MyEventArgs : EventArgs
    {
    }
    public class EventClass
    {
        /// <summary>
        /// Stays null until a handler is attached.
        /// </summary>
        public event EventHandler<MyEventArgs> TheEvent;
        /// <summary>
        /// Counts calls to TheEventHandler; it starts at zero and this class never resets it.
        /// </summary>
        public int TheEventInvokeCount { get; set; }

        public void InvokeTheEvent(object sender)
        {
            var eventArgs = new MyEventArgs();
            // The null-conditional call makes raising with no subscribers a no-op. Handlers run in
            // subscription order; if TheEventHandlerThrows is attached, its exception propagates
            // out of InvokeTheEvent and later handlers don't run.
            TheEvent?.Invoke(sender, eventArgs);
        }

        public void TheEventHandler(object sender, MyEventArgs args)
        {
            // Attaching this handler twice and raising the event once adds 2.
            ++TheEventInvokeCount;
        }

        public void TheEventHandlerThrows(object sender, MyEventArgs args)
        {
            throw new Exception("ERROR");
        }
    }

    // Test failures when calling C# methods from MIDELOR 

    public class UnitTestClass
    {
        // Unsupported: Nullable<T>
        public static void NullableDoubleByRef(ref double? x) {}
        /// <summary>
        /// An out parameter must be assigned before return, so x is set to null.
        /// </summary>
        public static void NullableDoubleOut(out double? x) { x = default; }

        // Unsupported: Optional args
        public static void OptionalDouble(double x = 42.0) {}

        // Unsupported: Variable arguments
        public static void Params(params double[] args) {}

        // Unsupported: non-rectangular jagged arrays
        public static int[][] RectJagged2x3()
        {
            return new int[][] { new int[] { 1, 2, 3 }, new int[] { 4, 5, 6 } };
        }
        public static int[][][] RectJagged4x2x3()
        {
            // Each element is a fresh call, so the four 2x3 blocks are separate arrays that
            // together give a 4x2x3 shape.
            return new int[][][] { RectJagged2x3(), RectJagged2x3(), RectJagged2x3(), RectJagged2x3() };
        }

        public static int[][] NonRectJagged2D()
        {
            // The inner lengths 1 and 2 differ, so there is no single row length.
            return new int[][] { new int[] { 1 }, new int[] {1, 2} };
        }
        public static int[][][] NonRectJagged3D()
        {
            // The first block's rows have lengths 1 and 1, but the second block's have 2 and 0.
            return new int[][][] {
                new int[][] { new int[] { 1 }, new int[] {2} },
                new int[][] { new int[] { 3, 4 }, new int[] {} },
            };
        }

        // Unsupported: "rectangular mixed" arrays
        public static int[][,] RectMixed2x3x1()
        {
            // Each of the two blocks has 3 rows by 1 column, so every block shares a 3x1 shape.
            return new int[][,] { new int[,] { {1}, {2}, {3} }, new int[,] { { 4 }, { 5 }, { 6 } } };
        }
        public static int[][,] NonRectMixed3D()
        {
            // The blocks are 2x1 and 2x3, so their column counts differ.
            return new int[][,] { new int[,] { {1}, {2} }, new int[,] { { 1, 2, 3 }, { 4,5,6 } } };
        }
    }
}
