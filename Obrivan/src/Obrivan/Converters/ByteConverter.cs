/*
 * Converts byte values for binding to double or string targets, with double.Epsilon marking "no
 * value". A null source becomes Epsilon for double targets, Epsilon becomes empty text for string
 * targets, and empty text becomes Epsilon when converting back to double. Other target types pass
 * the value through.
 */
using System;
using System.Windows.Data;
using Obrivan.Utils;

namespace Obrivan.Converters
{
    public class ByteConverter : IValueConverter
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
                 else return (double)(byte)value;
            }
            else if (targetType == typeof(string))
            {
                if (value is double && (double)value == double.Epsilon)
                {
                    return "";
                }
                else
                {
                    // ChangeType accepts doubles and strings as well as bytes. A value outside 0
                    // to 255, such as 300.0, throws OverflowException.
                    byte v = (byte)System.Convert.ChangeType(value, typeof(byte));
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
            // Text such as "42" is parsed as a byte and then converted to the target type. Empty
            // text for a non-double target, or text outside 0 to 255, makes byte.Parse throw.
            return System.Convert.ChangeType(byte.Parse(v), targetType);
        }
    }
}
