/*
 * Converts uint values for binding to double or string targets, with double.NaN marking "no
 * value". A null source becomes NaN for double targets, NaN becomes empty text for string targets,
 * and empty text becomes NaN when converting back to double.
 */
using System;
using System.Windows.Data;
using Obrivan.Utils;

namespace Obrivan.Converters
{
    public class UIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
         System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(double))
            {
                if (value == null)
                {
                    return double.NaN;
                }
                else return (double)(uint)value;
            }
            else if (targetType == typeof(string))
            {
                // IsNaN is required because NaN never equals itself, so an == test against NaN
                // would never match.
                if (value is double && double.IsNaN((double)value))
                {
                    return "";
                }
                else
                {
                    // ChangeType accepts doubles and strings too. A negative value or one above
                    // 4294967295 throws OverflowException.
                    uint v = (uint)System.Convert.ChangeType(value, typeof(uint));
                    return "" + v;
                }
            }
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string v = "" + value;
            if (v.IsNullOrEmpty() && targetType == typeof(double))
            {
                return double.NaN;
            }
            // Empty text for a non-double target, or text outside the uint range, makes uint.Parse
            // throw.
            return System.Convert.ChangeType(uint.Parse(v), targetType);
        }
    }
}
