/*
 * Accepts input only if its text form parses as a byte, 0 to 255. Null becomes empty text, so it
 * is rejected.
 */
using System.Windows.Controls;

namespace Obrivan.Converters
{
    public class ByteValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            byte intValue;
            string s = "" + value;
            // TryParse uses the current culture, not the cultureInfo argument.
            bool canConvert = byte.TryParse(s, out intValue);
            if (canConvert == false)
            {
                return new ValidationResult(false, "Value Not Valid");
            }
            return ValidationResult.ValidResult;
        }
    }
}
