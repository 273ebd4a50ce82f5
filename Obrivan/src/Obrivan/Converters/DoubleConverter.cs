/*
 * Converts between double values and their text form for WPF bindings. Convert formats a double
 * with the instance Format or the shared DefaultFormat, and returns the value itself as a double
 * when the binding target type is double. ConvertBack parses text back into a double.
 */
using System;
using System.Windows.Data;

namespace Obrivan.Converters
{
    ///<summary>
    ///  Converts a double to a string value that can be used in a TextBox
    ///</summary>
    ///<example>
    ///  <Window x:Class="Obrivan.Converters.DoubleConverter"
    ///            xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    ///            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
    ///  <Wndow.Resources>
    ///    <c:DoubleConverter x:Key="DoubleConverter"/>
    ///  <Wndow.Resources>
    /// 
    ///  <TextBox x:Name="textBox1" 
    ///           Text="{Binding Path=MyDoubleProperty, Converter={StaticResource DoubleConverter}}" 
    ///           Style="{StaticResource txtboxFloatNumeric}" />
    ///</example>
    public class DoubleConverter : IValueConverter
    {
        public string Format { get; set; }
        public static string DefaultFormat { get; set; }

        static DoubleConverter()
        {
            // Keeps at least one integer digit, at least two decimals and at most seven: 3.5 gives
            // "3.50", 0.123456789 gives "0.1234568".
            DefaultFormat = "#0.00#####";
        }

        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof (double))
            {
                // A null source gives Double.Epsilon, not zero, when the target is a double.
                if (value == null)
                    return Double.Epsilon;
                return (double) value;
            }
            if (value is double)
            {
                var f = (double) value;
                // A non-null instance Format wins; otherwise the static DefaultFormat shared by
                // every instance is used.
                return f.ToString(Format ?? DefaultFormat);
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            if (value is double)
                return value;
            // Anything that is not a double is cast to string and parsed in the current culture;
            // text that does not parse throws FormatException.
            return double.Parse((string) value);
        }
        #endregion
    }
}
