/*
 * Converts a type's values to and from strings using the format taken from that type's
 * TypeDisplayInfoAttribute. Parsing goes through SimpleObjectConverter.ConvertBack and formatting
 * through its Convert. CanConvert checks the text with a SimpleObjectValidationRule set up with
 * the same type and format.
 */
using System;
using System.Windows.Controls;
using Obrivan.Converters;
using Obrivan.Data.Resources;
using Obrivan.Metadata.PropertyGrid;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
	public class FormattableConverter : ValueConverterBase
	{
		private readonly SimpleObjectConverter baseConverter;
		private readonly SimpleObjectValidationRule validator;

		private Type targetType;
		public Type TargetType
		{
			get { return targetType; }
			set { targetType = value; }
		}

		public FormattableConverter(Type type)
		{
			TargetType = type;
            Format = type.GetAttributeValue((TypeDisplayInfoAttribute attr) => attr.Format, null, true);
			// Both helpers get the type and format at construction, so assigning TargetType or
			// Format afterwards does not update them. ConvertOverride does pass the current
			// TargetType, however.
			baseConverter = new SimpleObjectConverter { TargetType = type, Format = Format };
			validator = new SimpleObjectValidationRule { TargetType = type, Format = Format };
		}

		public override object ConvertOverride(object target, string value)
		{
			return baseConverter.ConvertBack(value, TargetType, target, null);
		}

		public override TypeResolverResult CanConvertOverride(string value)
		{
			// Only the valid result maps to NoError, with no culture passed. Any other validation
			// outcome becomes CannotConvertStringToValue.
			return validator.Validate(value, null) == ValidationResult.ValidResult ? TypeResolverResult.NoError : new TypeResolverResult(ObjectResolverErrors.CannotConvertStringToValue);
		}

		private string format;
		public string Format
		{
			get { return format; }
			set { format = value; }
		}

		protected override string ConvertBackOverride(object source, object value)
		{
			return (string)baseConverter.Convert(value, typeof(string), null, null);
		}
	}
}
