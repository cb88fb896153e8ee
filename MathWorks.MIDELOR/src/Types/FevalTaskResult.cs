/*
 * Holds the array handles returned by one feval call and, as a dynamic object, turns them into
 * managed values when the caller casts it. One output converts to the target type directly;
 * several outputs need a ValueTuple whose flattened element count matches, with long tuples filled
 * through their nested rest element. Property, method and field access on the result always
 * throws, steering the caller to cast or unpack first.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;

namespace MathWorks.MIDELOR.Types
{
    internal sealed class FevalTaskResult : DynamicObject
    {
        private readonly MIDELORProvider _midelor;
        private readonly MIDELORArrayFactory _arrayFactory;
        public readonly ArrayImplHandle[] Outputs;
        /// <summary>
        /// Open ValueTuple definitions of arity 1 to 8; a target matches when its generic
        /// definition is one of them, so even a one-element ValueTuple counts as a tuple.
        /// </summary>
        private static readonly HashSet<Type> TupleTypes = new HashSet<Type>(new[]
        {
            typeof(ValueTuple<>),
            typeof(ValueTuple<,>),
            typeof(ValueTuple<,,>),
            typeof(ValueTuple<,,,>),
            typeof(ValueTuple<,,,,>),
            typeof(ValueTuple<,,,,,>),
            typeof(ValueTuple<,,,,,,>),
            typeof(ValueTuple<,,,,,,,>),
        });

        public FevalTaskResult(MIDELORProvider midelor, MIDELORArrayFactory arrayFactory, ArrayImplHandle[] outputs)
        {
            _midelor = midelor;
            _arrayFactory = arrayFactory;
            Outputs = outputs;
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            // The output count, not the target type, picks the path: zero throws, one is scalar,
            // more needs a tuple.
            if (Outputs.Length == 0)
                throw MIDELORException.FromZeroMidelorOutputs();
            else if (Outputs.Length == 1)
                return TryConvertScalar(Outputs[0], binder.Type, out result);
            else
                return TryConvertArray(binder.Type, out result);
        }

        private bool TryConvertScalar(ArrayImplHandle input, Type targetType, out object result)
        {
            // A single output cannot fill a tuple, not even a one-element one.
            if (IsTupleType(targetType))
            {
                throw MIDELORException.FromInvalidTupleCast(targetType, expectedN: 1, GetNumberOfTupleArguments(targetType));
            }

            result = _arrayFactory.MIDELORToManaged(_midelor, input, targetType);
            return true;
        }

        private bool TryConvertArray(Type targetType, out object result, int startIndex = 0)
        {
            if (!IsTupleType(targetType))
            {
                throw MIDELORException.FromInvalidTupleCast(targetType, expectedN: Outputs.Length, 1);
            }
            var numTupleTargs = GetNumberOfTupleArguments(targetType);
            // The flattened count must equal the outputs left from startIndex; e.g. 9 outputs cast
            // to a tuple of 7 elements plus a nested 2-element rest gives 7 + 2 = 9.
            if (numTupleTargs != Outputs.Length - startIndex)
            {
                throw MIDELORException.FromInvalidTupleCast(targetType, expectedN: Outputs.Length, numTupleTargs);
            }
            var tupleTargs = targetType.GetGenericArguments();
            var tupleMembers = new object[tupleTargs.Length];
            for (var i = 0; i < tupleTargs.Length; i++)
            {
                // Element 7 of an 8-argument ValueTuple is the rest tuple, filled by recursion
                // from output startIndex + 7; in the 9-output example the nested call converts
                // outputs 7 and 8.
                if (i == 7)
                {
                    TryConvertArray(tupleTargs[i], out object remainingTupleMembers, startIndex + 7);
                    tupleMembers[i] = remainingTupleMembers;
                }
                else
                {
                    TryConvertScalar(Outputs[i + startIndex], tupleTargs[i], out object curMember);
                    tupleMembers[i] = curMember;
                }
            }
            result = Activator.CreateInstance(targetType, tupleMembers);
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return ThrowFromInvalidPropOrMethodAccess(out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            return ThrowFromInvalidPropOrMethodAccess(out object _);
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            return ThrowFromInvalidPropOrMethodAccess(out result);
        }

        internal static bool IsTupleType(Type type)
        {
            if (!type.IsGenericType)
            {
                return false;
            }
            return TupleTypes.Contains(type.GetGenericTypeDefinition());
        }

        internal static int GetNumberOfTupleArguments(Type type)
        {
            var typeArguments = type.GetGenericArguments();
            if (typeArguments.Length < 8)
            {
                return typeArguments.Length;
            }
            // Counts flattened elements as 7 plain arguments plus those of the nested rest; a
            // non-generic type gives 0.
            return 7 + GetNumberOfTupleArguments(typeArguments[7]);
        }

        /// <summary>
        /// Never returns; with one output the error names that array's type.
        /// </summary>
        private bool ThrowFromInvalidPropOrMethodAccess(out object result)
        {
            if (Outputs.Length == 1)
                throw MIDELORException.FromExpectedMidelorObjectScalar(Outputs[0].ArrayType);
            else
                throw MIDELORException.FromMustUnpackOutputsForPropOrMethodAccess();
        }
    }
}
