/*
 * Validates text by running it through the same parse delegates that SimpleObjectConverter builds
 * and caches per type. It uses the format-aware Parse delegate when Format is set and the
 * string-only one otherwise, and discards the parsed object.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Obrivan.Converters
{
    public class SimpleObjectValidationRule : ValidationRule        
	{
        public Type TargetType { get; set; }
        #region Overrides of ValidationRule
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                var s = (string) value;
                if (Format != null)
                {
                    SimpleObjectConverter.ObjectFromStringWithFormat(TargetType)(s, Format);
                }
                else
                {
                    SimpleObjectConverter.ObjectFromString(TargetType)(s);
                }
                return ValidationResult.ValidResult;
            }
            catch (Exception e)
            {
                // A failed cast, an unsupported TargetType and a parse error are all caught here,
                // and the exception's message becomes the error text.
                return new ValidationResult(false, e.Message);
            }
        }
        #endregion

        public string Format { get; set; }
    }
}
