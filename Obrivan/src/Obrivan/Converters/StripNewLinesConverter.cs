/*
 * Removes Environment.NewLine sequences from string values going to the target. Other values are
 * returned unchanged, and values coming back are never altered.
 */
using System;
using System.Windows.Data;
using Obrivan.Utils;

namespace Obrivan.Converters
{
    public class StripNewLinesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the full Environment.NewLine sequence is removed, so on Windows a lone "\n"
            // stays. The ?? fallback returns the original value when the result is null.
            return value.IfIs<string, string>(a => a.Replace(Environment.NewLine, ""), null) ?? value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
