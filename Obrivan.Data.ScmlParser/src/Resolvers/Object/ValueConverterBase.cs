/*
 * Serves as the base for string-to-value converters: the public CanConvert, Convert and
 * ConvertBack methods forward to abstract overrides, so subclasses supply only the conversion
 * logic.
 */
using System;
using System.Reflection.Emit;
using Obrivan.Metadata.ScmlParser;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
	/// <summary>
	/// Allows conversions between strings and compatible <see cref="ObjectScmlParserResult">parser results</see>
	/// and objects of specific types.
	/// </summary>
	public abstract class ValueConverterBase : IValueConverter
	{
		public ITypeResolver TypeResolver { get; set; }

		public abstract object ConvertOverride(object target, string value);

		public TypeResolverResult CanConvert(string value)
		{
			return CanConvertOverride(value); 
		}

		public abstract TypeResolverResult CanConvertOverride(string value);

		public object Convert(object target, string value)
		{
		    return ConvertOverride(target, value);
		}

		protected abstract string ConvertBackOverride(object source, object value);

		public string ConvertBack(object source, object value)
		{
			// A null value returns an empty string without calling ConvertBackOverride, so
			// overrides never receive null through this path.
			if (value != null)
			{
				return ConvertBackOverride(source, value);
			}
			return "";
		}
	}
}
