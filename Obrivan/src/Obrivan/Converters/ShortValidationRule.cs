/*
 * Accepts input only if its text form parses as a short, -32768 to 32767. Null becomes empty text,
 * so it is rejected.
 */
using System.Windows.Controls;

namespace Obrivan.Converters
{
    public class ShortValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            short intValue;
            string s = "" + value;
            // TryParse uses the current culture, not the cultureInfo argument.
            bool canConvert = short.TryParse(s, out intValue);
            if (canConvert == false)
            {
                return new ValidationResult(false, "Short Not Valid");
            }
            return ValidationResult.ValidResult;
        }
    }
}
