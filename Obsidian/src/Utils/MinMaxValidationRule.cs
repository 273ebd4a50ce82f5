/*
 * WPF validation rule that accepts input only when it parses as a double within the inclusive Min
 * to Max bounds, and otherwise returns an error naming both bounds.
 */
using System.Globalization;
using System.Windows.Controls;
using static Obrivan.Utils.StringExtensions;
using static Obrivan.Utils.ObjectExtensions;

namespace Obsidian.Utils
{
    class MinMaxValidationRule : ValidationRule
    {

        double min, max;

        public double Min { get => min; set => min = value; }
        public double Max { get => max; set => max = value; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            double result;
            // Null input becomes an empty string, which fails to parse and falls through to the
            // error result.
            if ( double.TryParse( value.IfNotNull( b => b.ToString(), "" ), out result ) )
                if ( Min <= result && result <= Max )
                    return ValidationResult.ValidResult;

            return new ValidationResult( false, "Value must be between {0} and {1}".FormatStr( new object[] { Min, Max } ) );
        }
    }
}
