/*
 * Public wrapper around one array handle that converts it to managed values on demand through a
 * factory, either by a dynamic cast or through IConvertible. The handle is owned by this object
 * and released by Dispose; the provider may be null, in which case conversions pass null to the
 * factory. Dynamic member access always throws, and casts to tuples are rejected because the
 * wrapper holds a single value.
 */
using System;
using System.Dynamic;
using System.Text.RegularExpressions;
using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;

namespace MathWorks.MIDELOR.Types
{
    /// <summary>
    ///  Bare-bones class for MIDELOR Objects.
    /// </summary>
    public class MIDELORArray : DynamicObject, IDisposable, IConvertible
    {
        internal bool Disposed { get; private set; }
        internal readonly ArrayImplHandle ArrayImplHandle;
        internal readonly MIDELORArrayFactory ArrayFactory;
        internal readonly MIDELORProvider Midelor;

        private const int maxLengthOfMIDELORIdentifier = 2048;
        private static readonly Regex regexAlphaNumeric = new Regex("^[a-zA-Z0-9_]*$");
        private static readonly Regex regexNumericOnly = new Regex("^[0-9]+$");
        /// <summary>
        /// Accepts 1 to 2048 characters of ASCII letters, digits and underscores, not starting with
        /// an underscore and not made only of digits; "a_1" passes while "_a", "123" and "a-b"
        /// fail.
        /// </summary>
        internal static bool IsValidIdentifier(string id) => id != null
                                                           && id.Length > 0
                                                           && id.Length <= maxLengthOfMIDELORIdentifier
                                                           && id[0] != '_'
                                                           && regexAlphaNumeric.IsMatch(id)
                                                           && !regexNumericOnly.IsMatch(id);

        /// <summary>
        /// Arrays with no provider, such as the fields of a struct built by its public
        /// constructor, convert through the default factory.
        /// </summary>
        internal MIDELORArray(MIDELORProvider midelor, ArrayImplHandle arrayHandle)
                : this(midelor, midelor?.ArrayFactory ?? MIDELORArrayFactory.Default, arrayHandle) { }

        internal MIDELORArray(MIDELORArrayFactory arrayFactory, ArrayImplHandle arrayHandle)
                : this(null, arrayFactory, arrayHandle) { }

        /// <summary>
        /// The provider may be null here; only the factory and the handle are required.
        /// </summary>
        internal MIDELORArray(MIDELORProvider midelor, MIDELORArrayFactory arrayFactory, ArrayImplHandle arrayHandle)
        {
            if (arrayFactory == null)
                throw new ArgumentNullException(nameof(arrayFactory));
            if (arrayHandle == null)
                throw new ArgumentNullException(nameof(arrayHandle));

            this.Midelor = midelor;
            this.ArrayFactory = arrayFactory;
            this.ArrayImplHandle = arrayHandle;
        }

        /// <summary>
        /// Requires a non-null provider.
        /// </summary>
        internal void ThrowIfMidelorDisposed()
        {
            if (Midelor.Disposed)
                throw new ObjectDisposedException("MIDELORProvider");
        }

        /// <summary>
        /// A second call returns before touching the handle; the provider is not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (Disposed)
                return;

            ArrayImplHandle.Dispose();
            Disposed = true;
        }

        #region overrides DynamicObject

        /// <summary>
        /// Every dynamic cast either succeeds or throws; false is never returned.
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = DoConvert(binder.Type);
            return true;
        }

        /// <summary>
        /// Member access is rejected whatever the member name, and the error reports the wrapped
        /// array's type.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            throw MIDELORException.FromExpectedMidelorObjectScalar(ArrayImplHandle.ArrayType);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            throw MIDELORException.FromExpectedMidelorObjectScalar(ArrayImplHandle.ArrayType);
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            throw MIDELORException.FromExpectedMidelorObjectScalar(ArrayImplHandle.ArrayType);
        }

        #endregion

        #region Private implementation details

        private object DoConvert(Type targetType)
        {
            // A tuple target is rejected with an expected count of 1 and the count the tuple asks
            // for.
            if (FevalTaskResult.IsTupleType(targetType))
            {
                throw MIDELORException.FromInvalidTupleCast(targetType, expectedN: 1, 
                    FevalTaskResult.GetNumberOfTupleArguments(targetType));
            }

            // Midelor may be null when the wrapper was built from a factory alone.
            return ArrayFactory.MIDELORToManaged(Midelor, ArrayImplHandle, targetType);
        }

        TypeCode IConvertible.GetTypeCode()                            { return TypeCode.Object;  }
        /// <summary>
        /// Each explicit cast unboxes the factory's result, so the factory must return exactly the
        /// requested type; a boxed int cast to long, for instance, throws InvalidCastException. The
        /// format provider is ignored.
        /// </summary>
        bool     IConvertible.ToBoolean(IFormatProvider provider)      { return (bool)DoConvert(typeof(bool));      }
        byte     IConvertible.ToByte(IFormatProvider provider)         { return (byte)DoConvert(typeof(byte));      }
        char     IConvertible.ToChar(IFormatProvider provider)         { return (char)DoConvert(typeof(char));      }
        DateTime IConvertible.ToDateTime(IFormatProvider provider)     { return (DateTime)DoConvert(typeof(DateTime)); }
        decimal  IConvertible.ToDecimal(IFormatProvider provider)      { return (decimal)DoConvert(typeof(decimal)); }
        double   IConvertible.ToDouble(IFormatProvider provider)       { return (double)DoConvert(typeof(double));  }
        short    IConvertible.ToInt16(IFormatProvider provider)        { return (short)DoConvert(typeof(short)); }
        int      IConvertible.ToInt32(IFormatProvider provider)        { return (int)DoConvert(typeof(int)); }
        long     IConvertible.ToInt64(IFormatProvider provider)        { return (long)DoConvert(typeof(long)); }
        sbyte    IConvertible.ToSByte(IFormatProvider provider)        { return (sbyte)DoConvert(typeof(sbyte)); }
        float    IConvertible.ToSingle(IFormatProvider provider)       { return (float)DoConvert(typeof(float)); }
        string   IConvertible.ToString(IFormatProvider provider)       { return (string)DoConvert(typeof(string)); }
        /// <summary>
        /// Unlike the typed members, ToType returns the factory's object without a cast.
        /// </summary>
        object   IConvertible.ToType(Type conversionType, IFormatProvider provider) { return DoConvert(conversionType); }
        ushort   IConvertible.ToUInt16(IFormatProvider provider)       { return (ushort)DoConvert(typeof(ushort)); }
        uint     IConvertible.ToUInt32(IFormatProvider provider)       { return (uint)DoConvert(typeof(uint)); }
        ulong    IConvertible.ToUInt64(IFormatProvider provider)       { return (ulong)DoConvert(typeof(ulong)); }

        #endregion
    }

}
