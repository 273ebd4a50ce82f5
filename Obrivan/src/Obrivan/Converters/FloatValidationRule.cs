/*
 * Accepts a value whose text, taken with string.Concat so null counts as empty, parses as a float
 * in the current culture, and otherwise returns an error result.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Obrivan.Converters
{
    public class FloatValidationRule : ValidationRule
    {
        public string Format { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            float result;
            if (float.TryParse(string.Concat(value), out result))
            {
                return ValidationResult.ValidResult;
            }
            return new ValidationResult(false, "Float Not Valid");
        }
    }
}
