/*
 * An immutable struct holding one native-sized unsigned pointer value.
 */
using System;
using System.Runtime.CompilerServices;

namespace MathWorks.MIDELOR.Types
{
    internal readonly struct TaskHandle
    {
        public readonly UIntPtr Pointer;
    }
}
