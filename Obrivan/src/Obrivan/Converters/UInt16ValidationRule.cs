/*
 * Accepts input only if Convert.ToUInt16 can read its text form. Any exception, whether from
 * format or overflow, makes it invalid.
 */
using System;
using System.Windows.Controls;

namespace Obrivan.Converters
{
    public class UInt16ValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                // Null becomes empty text, which fails to parse. A negative value such as "-1"
                // overflows and is rejected.
                string v = "" + value;
                System.Convert.ToUInt16(v);
                return ValidationResult.ValidResult;
            }
            catch
            {
                return new ValidationResult(false, "UInt16 Not Valid");
            }
        }
    }
}
