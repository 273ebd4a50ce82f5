using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Obrivan.Data.Resources;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    #region Enum Value Converter

    /// <summary>
    /// Converts enum strings to enum values and back.
    /// </summary>
    /// <changeLog date="1/20/2012">Renamed from EnumMemberComparer to EnumConverter</changeLog>
    /// <changeLog date="5/26/2012">Changed field values of Name and Value to dictionaries for lookups.</changeLog>
    /// <changeLog date="12/2/2021">Added support for nullable within an enum converter to help 
    ///  support serializing views.</changeLog>
    /// <changeLog date="12/7/2019">Moved to Obrivan.Data.ScmlParser.Resolvers.Object.</changeLog>
    /// <changeLog date="1/26/2021">Check for empty string and return null if empty string.</changeLog>
    public class EnumConverter : ValueConverterBase
    {
        /// <summary>
        /// Set only for nullable enum types; a non-null value is also what enables the empty or
        /// "null" text handling below.
        /// </summary>
        readonly Func<Enum, object> nullableCtor;

        #region Public Properties

        /// <summary>
        /// Gets a <see cref="Dictionary{TKey,TValue}"/> containing a named enumeration as the key and the unqiue values as key/value pairs.
        /// </summary>
        public Dictionary<string, Enum> ValueLookup { get; private set; }

        /// <summary>
        /// Gets a <see cref="Dictionary{TKey,TValue}"/> containing the unique and distinct enumeration value as the key and the original named enumeration as the value.
        /// </summary>
        public Dictionary<Enum, string> ReverseLookup { get; private set; }

        #endregion Public Properties

        #region Constructors



        /// <summary>
        /// Initializes a new instance of the <see cref="EnumConverter"/> class.
        /// </summary>
        /// <param name="enumType">The enum type.</param>
        public EnumConverter(Type enumType)
        {
            // A Nullable<T> of an enum is unwrapped to its underlying enum type; the emitted
            // delegate rebuilds a boxed Nullable<T> from a looked-up value so callers receive the
            // declared nullable type.
            if (enumType.IsGenericType && enumType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                var wrapped = enumType.GetGenericArguments().First();
                // The emitted body unboxes the Enum argument to the wrapped type, calls the
                // Nullable<T>(T) constructor and boxes the result as the nullable type.
                DynamicMethod  ctor = new DynamicMethod("ctor", typeof (object), new[]{typeof(Enum)});
                var ctorBody = ctor.GetILGenerator();
                ctorBody.Emit(OpCodes.Ldarg_0);
                ctorBody.Emit(OpCodes.Unbox_Any, wrapped);
                // Fails through AssertNotNull when the nullable type has no constructor taking the
                // wrapped type.
                var ctorEmit = enumType.GetConstructor(new[] {wrapped}).AssertNotNull(ErrorMessages.NoConstructorWithSingleTypedParameter, enumType.Name, wrapped.Name);
                ctorBody.Emit(OpCodes.Newobj, ctorEmit);
                ctorBody.Emit(OpCodes.Box, enumType);
                ctorBody.Emit(OpCodes.Ret);
                nullableCtor = GeneralUtils.CreateDelegate<Func<Enum, object>>(ctor);
                // From here on enumType is the underlying enum, so names and values are read from
                // it rather than from Nullable<T>.
                enumType = wrapped;
            }


            //NOTE: Filter out names that start with an underscore as HALF enum names begin with and underscore, e.g. VBSL and HBSL
            var values =
                Enum.GetNames(enumType)
                    .Where(v => !v.StartsWith("_", StringComparison.Ordinal))
                    .Select(v => new {Value = (Enum) Enum.Parse(enumType, v), Name = v});
            // Name lookup is case-sensitive because the dictionary uses the default string
            // comparer. The query is deferred, so it runs again for ReverseLookup.
            ValueLookup = values.ToDictionary(v => v.Name, v => v.Value);
            // Aliases share one value, so only the first name per value is kept; without Distinct,
            // ToDictionary would throw on the duplicate key.
            ReverseLookup = values.Distinct(a => a.Value).ToDictionary(v => v.Value, v => v.Name);
        }

        #endregion Constructors

        #region ValueConverter Implementation

        #region Methods



        /// <summary>
        /// Converts the value specified to the requested type.
        /// </summary>
        /// <param name="value">The value to be converted to another type.</param>
        /// <returns>The converted type.</returns>
        /// <exception cref="TypeResolverException">Occurs when the string provided is does not map to a named enum value.</exception>
        public override object ConvertOverride(object target, string value)
        {
            // Only nullable enums accept empty or "null" (any casing) as no value; a non-nullable
            // enum falls through to the lookup.
            if (nullableCtor != null && (string.IsNullOrEmpty(value) || value.Equals("null", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            // A null value here would make TryGetValue throw ArgumentNullException instead of a
            // resolver error.
            if (!ValueLookup.TryGetValue(value, out var lookupValue))
            {
                throw new TypeResolverException {Error = new TypeResolverResult(ObjectResolverErrors.CannotConvertStringToValue)};
            }
            return nullableCtor != null ? nullableCtor(lookupValue) : lookupValue;
        }


        /// <summary>
        /// Determines whether the string representation can be converted to a value.
        /// </summary>
        /// <param name="value">The string value.</param>
        /// <returns><see cref="TypeResolverResult.NoError"/> if can convert; otherwise, a result holding the error.</returns>
        public override TypeResolverResult CanConvertOverride(string value)
        {
            // Only "null" and "NULL" are accepted here, while ConvertOverride also accepts mixed
            // casing such as "Null".
            if (nullableCtor != null && (value == "null" || value == "NULL" || string.IsNullOrEmpty(value)))
            {
                return TypeResolverResult.NoError;
            }
            return !ValueLookup.ContainsKey(value) ? new TypeResolverResult(ObjectResolverErrors.CannotConvertStringToValue) : TypeResolverResult.NoError;
        }



        /// <summary>
        /// Converts the value back to its original representation.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.String.</returns>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">Occurs when the value is not found.</exception>
        protected override string ConvertBackOverride(object source, object value)
        {
            // Throws KeyNotFoundException for values with no kept name, such as combined flags or
            // names starting with an underscore.
            return ReverseLookup[(Enum)value];
        }

        #endregion

        #endregion ValueConverter Implementation
    }

    #endregion Enum Value Converter
}
