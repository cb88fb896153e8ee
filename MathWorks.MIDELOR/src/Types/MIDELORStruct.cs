using MathWorks.MIDELOR.Exceptions;
using MathWorks.MIDELOR.Types.SafeHandles;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;

namespace MathWorks.MIDELOR.Types
{
    /// <summary>
    /// A representation of a MIDELOR struct.
    /// </summary>
    public sealed class MIDELORStruct : MIDELORArray
    {
        private readonly IDictionary<string, object> structRep;

        /// <summary>
        /// Every field name is checked before it is added. An invalid identifier, or a name given
        /// twice, throws, so no partial field map is ever returned.
        /// </summary>
        private static Dictionary<string, object> ConvertParms((string, object)[] args)
        {
            var retval = new Dictionary<string, object>(args.Length);
            for (int i = 0; i < args.Length; i++)
            {
                if (!IsValidIdentifier(args[i].Item1))
                {
                    throw MIDELORException.FromInvalidMIDELORIdentifierInConstructor(args[i].Item1);
                }

                if (retval.ContainsKey(args[i].Item1))
                {
                    throw MIDELORException.FromDuplicateStructField(args[i].Item1);
                }

                retval.Add(args[i].Item1, args[i].Item2);
            }
            return retval;
        }

        /// <summary>
        /// Builds the 1x1 engine struct for the public constructor. The names are checked by
        /// ConvertParms first, so a bad or repeated name throws before anything is allocated.
        /// </summary>
        private static unsafe ArrayImplHandle ConvertParmsToMIDELORArray((string, object)[] args)
        {
            var fields = ConvertParms(args);
            var factory = ArrayFactoryHandle.Shared;
            ArrayImplHandle structArray;
            using (var fieldNames = factory.CreateFieldNames(fields.Keys.ToArray()))
            {
                structArray = factory.CreateStructArray(SafeDataArrayHandle.ScalarDims1x1, 2, fieldNames);
            }

            using (var element = structArray.CreateReference(0))
            {
                foreach (var field in fields)
                {
                    using (var fieldRef = element.StructReferenceGetRef(field.Key, false))
                    {
                        var value = MIDELORArrayFactory.Default.ManagedToMIDELOR(field.Value);
                        fieldRef.SetArrayValue(value);
                        // MIDELORArray keeps its own handle, so only a converted copy is disposed.
                        if (!(field.Value is MIDELORArray))
                        {
                            value.Dispose();
                        }
                    }
                }
            }

            return structArray;
        }

        /// <summary>
        /// All four tests must pass. The compiler-generated attribute alone would also match other
        /// generated classes, such as closure classes.
        /// </summary>
        internal static bool CheckIfAnonymousType(Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            // Type is a compiler-generated type if it is marked by compiler-generated attribute
            bool hasCompilerGeneratedAttribute = Attribute.IsDefined(type, typeof(CompilerGeneratedAttribute), false);

            // Anonymous types are generic and their names contain "AnonymousType".
            bool isGeneric = type.IsGenericType
                          && (type.Name.Contains("AnonymousType"));

            // Check if the anonymous type is named with C# or VB default convention (starts with <> or VB$).
            bool isNamedAsAnonymousType= type.Name.StartsWith("<>") ||
                             type.Name.StartsWith("VB$");

            // Anonymous types have AnsiClass,AutoLayout, BeforeFieldInit attributes
            bool hasAnonymousTypeAttributes = type.Attributes.HasFlag(TypeAttributes.AnsiClass);

            return hasCompilerGeneratedAttribute && isGeneric && isNamedAsAnonymousType && hasAnonymousTypeAttributes;
        }

        /// <summary>
        /// Internal method to create a MIDELORStruct instance.
        /// </summary>
        /// <param name="midelor">A mexhost instance representing the underlying MIDELOR engine.</param>
        /// <param name="handle">A handle for the MIDELOR struct object.</param>
        /// <param name="fields">The fields of the struct.</param>
        internal MIDELORStruct(MIDELORProvider midelor, ArrayImplHandle handle, Dictionary<string, object> fields) : base(midelor, handle)
        {
            // The dictionary is stored as given, not copied, and every field lookup reads from it.
            structRep = fields;
        }

        /// <summary>
        /// Create a MIDELOR struct with the specfified field names (which are the first elements of a "key-value pair" argument")
        /// and values (which are the second elements of a "key-value pair" argument).
        /// </summary>
        /// <param name="args">The name-value pair arguments: first element the field name, second the field value.</param>
        public MIDELORStruct(params (string, object)[] args) : base(MIDELORArrayFactory.Default, ConvertParmsToMIDELORArray(args))
        {
            // The base initializer runs first and has already checked the names, so this
            // ConvertParms call repeats that check on valid names only.
            structRep = ConvertParms(args);
        }

        /// <summary>
        /// Enumerate the fields of this struct.
        /// </summary>
        /// <returns>An IEnumerable instance enabling navigation over the fields.</returns>
        public IEnumerable<string> GetFieldNames()
        {
            // Returns the live key collection of the field map, not a snapshot.
            return structRep.Keys;
        }

        /// <summary>
        /// The count of fields in this struct.
        /// </summary>
        public int Count()
        {
            return structRep.Count;
        }

        /// <summary>
        /// Determine if this struct has a particular field or not.
        /// </summary>
        /// <param name="field">The field name.</param>
        /// <returns>True if the field exists in the struct, false if not.</returns>
        public bool IsField(string field)
        {
            return structRep.ContainsKey(field);
        }

        /// <summary>
        /// Gets the field value for the provided field.
        /// </summary>
        /// <param name="field">The field name.</param>
        /// <returns>The value of the field.</returns>
        public object GetField(string field)
        {
            // Checked first so that a missing field raises a MIDELORException naming the field, not
            // a KeyNotFoundException.
            if (!IsField(field))
            {
                throw MIDELORException.FromMissingStructField(field);
            }
            return structRep[field];
        }

        /// <summary>
        /// Gets the hash code of the MIDELOR struct.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            // Hashing and equality both read the field names and values, which keeps the two
            // consistent with each other whatever the order of the fields.
            return structRep.Aggregate(0, (hash, field) => hash ^ HashCode.Combine(field.Key, field.Value));
        }

        /// <summary>
        /// Tests whether the provided object is equal to this one.
        /// </summary>
        /// <param name="obj">An object to test.</param>
        /// <returns>Whether the object is equal to this one or not.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is MIDELORStruct ms))
            {
                return false;
            }

            return structRep.Count == ms.structRep.Count &&
                   structRep.All(field => ms.structRep.TryGetValue(field.Key, out var value) && Equals(field.Value, value));
        }

        /// <summary>
        /// Not currently supported for struct data. The base class implements a binder
        /// to catch attempts to set properties on this object, which is a MIDELOR object.
        /// </summary>
        /// <param name="binder">A binder for the member.</param>
        /// <param name="value">A dynamic value.</param>
        /// <returns>True if this attempt succeeds, false otherwise.</returns>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Fields are read-only from C#. Every assignment throws instead of returning false.
            throw MIDELORException.FromSettingValueOfMIDELORStruct();
        }

        /// <summary>
        /// A binder for extracting struct fields as properties.
        /// </summary>
        /// <param name="binder">The dynamic binding.</param>
        /// <param name="result">The resulting C# object.</param>
        /// <returns>True if this attempt succeeds, false otherwise.</returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // An unknown field makes GetField throw, so the dynamic binder never falls back to
            // another member.
            result = GetField(binder.Name);
            return true;
        }
    }
}
