/*
 * Converts arrays to and from semicolon-separated strings. The constructor builds a
 * GenericArrayConverter for the array's element type by reflection and forwards every call to it,
 * so the element type is fixed once per instance.
 */
using System;
using System.Linq;
using System.Text;
using Obrivan.Data.Resources;
using System.Reflection;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public class SimpleArrayConverter : IValueConverter
    {
        private readonly IValueConverter innerConverter;

        public SimpleArrayConverter(Type type)
        {
            type = type.AssertParameterNotNull("type");
            
            // The element type is read from the given type, so that type must be an array. For
            // int[], this builds GenericArrayConverter<int>.
            var genericType = typeof(GenericArrayConverter<>).MakeGenericType(type.GetElementType());
            var ctor = genericType.GetConstructor(new Type[] { }).AssertNotNull(ErrorMessages.TypeMustHaveDefaultConstructor, "GenericArrayConverter");
            innerConverter = (IValueConverter)ctor.Invoke(new object[] { });
        }

        public TypeResolverResult CanConvert(string value)
        {
            return innerConverter.CanConvert(value);
        }

        public object Convert(object target, string value)
        {
            return innerConverter.Convert(target, value);
        }

        public string ConvertBack(object source, object value)
        {
            return innerConverter.ConvertBack(source, value);
        }

        private class GenericArrayConverter<T> : IValueConverter
        {
            public TypeResolverResult CanConvert(string value)
            {
                try
                {
                    // The check parses the whole string and discards the result. Any exception
                    // from one element, such as an unknown enum name or a malformed number, is
                    // reported as CannotConvertStringToValue.
                    Convert(null, value);
                    return TypeResolverResult.NoError;
                }
                catch (Exception)
                {
                    return new TypeResolverResult(ObjectResolverErrors.CannotConvertStringToValue);
                }
            }

            public object Convert(object target, string value)
            {
                // Null is treated as an empty string, and RemoveEmptyEntries drops blank items.
                // For an int array, "1;;2;" gives [1, 2] and null gives an empty array. Enums are
                // parsed by name through Enum.Parse; other element types go through
                // Convert.ChangeType.
                var split = (value ?? "").Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                if (typeof(T).IsEnum)
                    return split.Select(v => (T)Enum.Parse(typeof(T), v)).ToArray();
                else
                    return split.Select(v => (T)System.Convert.ChangeType(v, typeof(T))).ToArray();
            }

            public string ConvertBack(object source, object value)
            {
                // Each element is appended with a trailing ';', and the last one is cut off. For
                // [1, 2, 3] the builder holds "1;2;3;", and ToString(0, 5) returns "1;2;3". For an
                // empty array, Math.Max keeps the length at 0, giving an empty string.
                return ((T[])value)
                    .Select(v => (string)System.Convert.ChangeType(v, typeof(string)))
                    .Aggregate(new StringBuilder(), (s, v) => s.Append(v).Append(';'), s => s.ToString(0, Math.Max(0, s.Length - 1)));
            }
        }
    }
}
