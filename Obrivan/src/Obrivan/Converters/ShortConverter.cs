/*
 * Converts short values for binding to double or string targets, with double.Epsilon marking "no
 * value". A null source becomes Epsilon for double targets, Epsilon becomes empty text for string
 * targets, and empty text becomes Epsilon when converting back to double.
 */
using System;
using System.Windows.Data;
using Obrivan.Utils;

namespace Obrivan.Converters
{
    public class ShortConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
         System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(double))
            {
                if(value == null)
                {
                    return double.Epsilon;
                }
                 else return (double)(short)value;
            }
            else if (targetType == typeof(string))
            {
                if (value is double && (double)value == double.Epsilon)
                {
                    return "";
                }
                else
                {
                    // ChangeType accepts doubles and strings as well as shorts. A value outside
                    // -32768 to 32767 throws OverflowException.
                    short v = (short)System.Convert.ChangeType(value, typeof(short));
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
                return double.Epsilon;
            }
            // Text such as "-12" is parsed as a short and then converted to the target type. Empty
            // text for a non-double target, or out-of-range text, makes short.Parse throw.
            return System.Convert.ChangeType(short.Parse(v), targetType);
        }
    }
}
