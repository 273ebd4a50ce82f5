/*
 * Value converter between a short count of milliseconds and seconds that divides by 1000 going
 * out, then multiplies back, caps at short.MaxValue and snaps to multiples of 20.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using static System.Math;

namespace Obsidian.Utils
{

    public class MsToSecondsConverter : IValueConverter
    {

        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // Unboxing requires the value to be a boxed short, or the cast throws.
            short val = (short)value;
            return val / 1000.0;
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            double dVal = double.Parse( value.ToString() ) * 1000;

            if ( dVal > short.MaxValue )
                return short.MaxValue;

            // For example, 1.234 s gives 1234 ms, 1234/20 = 61.7 rounds to 62, and the result is
            // 1240.
            dVal = (short)Round( dVal/20 ) * 20;

            return (short)dVal;

        }
    }
}
