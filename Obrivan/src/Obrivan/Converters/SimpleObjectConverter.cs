using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Data;
using Obrivan.Core.Properties;
using Obrivan.Utils;
using Obrivan.Core.Resources;

namespace Obrivan.Converters
{
    public class SimpleObjectConverter : IValueConverter 
    {
        /// <summary>
        /// These caches are static and keyed by type. One compiled delegate per type is shared by
        /// every converter and validation rule.
        /// </summary>
        private static readonly Dictionary<Type, Func<String, Object>> GetterCache
            = new Dictionary<Type, Func<string, object>>();

        private static readonly Dictionary<Type, Func<String, string, Object>> GetterWithFormatCache
            = new Dictionary<Type, Func<string, string, object>>();

		public Type TargetType { get; set; }
        public String Format { get; set; }
        public static IFormatProvider FormatProvider { get; set; }
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var iformattable = value as IFormattable;
            // Format applies only to IFormattable values. Null shows as "".
            if (Format == null || iformattable == null)
                return value == null ? "" : value.ToString();
            // A null FormatProvider means the current culture for the usual IFormattable types.
            return iformattable.ToString(Format, FormatProvider);
        }

        /// <summary>
        /// Generates a delegate to convert a string to an object of the specified type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Func<string, object> ObjectFromString(Type type)
        {
            type = type.AssertParameterNotNull("type");
            Func<String, Object> del;
            if (!GetterCache.TryGetValue(type, out del))
            {
                //try static "FromString" method first
                var method = type.GetMethod("FromString",
                                            BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy) ??
                             type.GetMethod("TryParse",
                                            BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                // FromString is preferred over TryParse. FlattenHierarchy lets public static
                // methods inherited from base types count. The method must be the only one of its
                // name. FromString must take a single string, and TryParse a string and an out
                // value. Otherwise GetMethod or Expression.Call throws.
                if (method == null)
                {
                    throw new NotSupportedException(ErrorMessages.TypeRequiresFromStringMethod);
                }
                var param = Expression.Parameter(typeof (String), "v");
                // Value-type results are boxed so that any type fits Func<string, object>.
                Expression body;
                if (method.Name == "TryParse")
                {
                    // A failed TryParse throws FormatException instead of yielding a default value.
                    var result = Expression.Variable(method.GetParameters()[1].ParameterType.GetElementType(), "result");
                    body = Expression.Block(new[] { result },
                        Expression.IfThen(Expression.Not(Expression.Call(method, param, result)),
                                          Expression.Throw(Expression.New(typeof (FormatException)))),
                        Expression.Convert(result, typeof (Object)));
                }
                else
                {
                    body = Expression.Convert(Expression.Call(method, param), typeof (Object));
                }
                var lambda = Expression.Lambda<Func<String, Object>>(body, param);
                del = lambda.Compile();
                // Nothing is cached when the lookup throws, so a failing type is looked up again
                // on each call.
                GetterCache[type] = del;
            }
            return del;
        }

        /// <summary>
        /// Generates a delegate to convert a string using a supplied format string 
        /// to an object of the specified type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Func<string, string, object> ObjectFromStringWithFormat(Type type)
        {
            type = type.AssertParameterNotNull("type");
            Func<String, string, Object> del;
            if (!GetterWithFormatCache.TryGetValue(type, out del))
            {
                // Parse must take (string value, string format) and be the only public static
                // Parse on the type. Overloads make GetMethod throw AmbiguousMatchException.
                var method = type.GetMethod("Parse",
                                            BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                if (method == null)
                {
                    throw new NotSupportedException(ErrorMessages.TypeRequiresFromStringMethod);
                }
                var pValue = Expression.Parameter(typeof (String), "pValue");
                var pFormat = Expression.Parameter(typeof (String), "pFormat");
                var lambda = Expression.Lambda<Func<String, String, Object>>(Expression.Convert(Expression.Call(method, pValue, pFormat), typeof (Object)), pValue, pFormat);
                del = lambda.Compile();
                GetterWithFormatCache[type] = del;
            }
            return del;
        }

        public object ConvertBack(object value, Type targetType,
                                    object parameter, CultureInfo culture)
        {
            // The value must be a string.
            string s = (string) value;
            if (Format != null)
            {                
                // This uses the TargetType property, not the targetType argument, so TargetType
                // must be set.
                return ObjectFromStringWithFormat(TargetType)(s, Format);
            }
            return ObjectFromString(TargetType)(s);
        }
        #endregion
    }
}
