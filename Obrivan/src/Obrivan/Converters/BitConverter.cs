/*
 * Shows a uint as its binary digits in space-separated groups of four, counted from the right, and
 * parses such text back to a uint.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Data;

namespace Obrivan.Converters
{
    public class BitConverter : IValueConverter
    {
        const int length = 4;
        public object Convert(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            if (value is uint)
            {
                // The cast to long selects the Convert.ToString(long, int) overload. No leading
                // zeros are produced, so 5 gives "101".
                string x = System.Convert.ToString((long)(uint)value, 2);
                StringBuilder sb = new StringBuilder();
                // The first group takes the leftover digits so the later groups line up on fours.
                // For the 10 digits "1011001110", i is 2, giving "10 1100 1110 " with a trailing
                // space. When the length divides by four, the first group is a full four.
                int i = x.Length % length;
                if (i == 0) i = length;
                for (int start = 0; start < x.Length; start += i)
                {
                    if (start > 0) i = length;
                    sb.Append(x, start, i).Append(' ');
                }
                return sb.ToString();
            }
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Every space, including the trailing one, is removed before parsing in base 2.
                // Text that fails to parse or overflows yields null.
                return System.Convert.ToUInt32(((string)value).Replace(" ",""), 2);
            }
            catch {
                return null;
           }
        }
    }

    public class BitValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                return ValidationResult.ValidResult;
            }
            catch
            {
                return new ValidationResult(false, "UInteger Not Valid");
            }
        }
    }
}
