/*
 * Accepts input only if Convert.ToUInt32 can read its text form. Any exception, whether from
 * format or overflow, makes it invalid.
 */
using System;
using System.Windows.Controls;

namespace Obrivan.Converters
{
    public class UIntValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                // Null becomes empty text, which fails to parse. A negative value such as "-1"
                // overflows and is rejected.
                string v = "" + value;
                System.Convert.ToUInt32(v);
                return ValidationResult.ValidResult;
            }
            catch
            {
                return new ValidationResult(false, "UInteger Not Valid");
            }
        }
    }
}
