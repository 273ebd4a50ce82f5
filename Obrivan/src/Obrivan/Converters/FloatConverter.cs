/*
 * Converts float values to formatted text and back for WPF bindings, using static settings shared
 * by every instance for the format, format provider and sentinel strings. The DefaultFormat setter
 * builds a composite "{0:...}" pattern ahead of time, and Convert uses it whenever an instance has
 * no Format. Convert shows Double.Epsilon as empty text. ConvertBack maps DefaultString to
 * DefaultValue and NaNString to NaN, otherwise calls float.Parse, and then changes the float to
 * the requested target type.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace Obrivan.Converters
{
    ///<summary>
    ///  Converts a Float to a string value that can be used in a TextBox
    ///</summary>
    ///<example>
    ///  <Window x:Class="Obrivan.Converters.FloatConverter"
    ///            xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    ///            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
    ///  <Wndow.Resources>
    ///    <c:FloatConverter x:Key="FloatConverter"/>
    ///  <Wndow.Resources>
    /// 
    ///  <TextBox x:Name="textBox1" 
    ///           Text="{Binding Path=MyFloatProperty, Converter={StaticResource FloatConverter}}" 
    ///           Style="{StaticResource txtboxFloatNumeric}" />
    ///</example>
    public class FloatConverter : IValueConverter
    {
        private static string defaultStringFormat;
        private static string defaultFormat;

        public string Format { get; set; }

        public static string DefaultFormat
        {
            get { return defaultFormat; }
            set
            {
                defaultFormat = value;
                // Keeps the composite pattern in step with the format, so "#0.00#####" becomes
                // "{0:#0.00#####}".
                defaultStringFormat = "{0:" + value + "}";
            }
        }

        /// <summary>
        /// Used only by ConvertBack, and only when DefaultString is non-null and the text equals it
        /// exactly.
        /// </summary>
        public static float DefaultValue { get; set; }
        public static string DefaultString { get; set; }
        public static string NaNString { get; set; }
        /// <summary>
        /// Passed to string.Format; when it is null, formatting follows the current culture.
        /// </summary>
        public static IFormatProvider CustomFormatProvider { get; set; }

        static FloatConverter()
        {
            // Assigned through the property so that defaultStringFormat is built as well;
            // DefaultString and CustomFormatProvider stay null until set.
            DefaultFormat = "#0.00#####";
            NaNString = "NaN";
        }

        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof (double))
            {
                if (value == null)
                    return Double.Epsilon;
                // Unboxing requires a boxed float here; a boxed double or other type throws
                // InvalidCastException.
                return (double) (((float) value));
            }
            else
            {
                // Matches the Epsilon placeholder returned above for a null source, so it
                // round-trips to an empty box.
                if (Double.Epsilon.Equals(value))
                    return "";
                // ChangeType accepts any IConvertible, so a boxed double 2.5 becomes 2.5f.
                var f = (float) System.Convert.ChangeType(value, typeof (float));
                string format = Format != null ? "{0:" + Format + "}" : defaultStringFormat;
                return string.Format(CustomFormatProvider, format, f);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // string.Concat turns null into "", so a null value reaches float.Parse as empty text.
            string s = string.Concat(value);
            float result;
            if (DefaultString != null && s == DefaultString)
            {
                result = DefaultValue;
            }
            else if (NaNString != null && s == NaNString)
            {
                result = float.NaN;
            }
            else
            {
                result = float.Parse(s);
            }
            return System.Convert.ChangeType(result, targetType);
        }
        #endregion
    }
}
