/*
 * WPF validation rule that accepts any input parsing as a double, with no range check, and rejects
 * null because null is treated as an empty string.
 */
using System.Globalization;
using System.Windows.Controls;
using static Obrivan.Utils.ObjectExtensions;

namespace Obsidian.Utils
{
    public class MsToSecondsValidationRule : ValidationRule
    {

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            double result;
            if ( double.TryParse( value.IfNotNull( b => b.ToString(), "" ), out result ) )
                return ValidationResult.ValidResult;
            else
                return new ValidationResult( false, "Not a valid number" );
        }
    }
}
