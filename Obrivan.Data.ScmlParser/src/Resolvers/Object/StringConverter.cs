/*
 * Passes strings through unchanged in both directions: CanConvert always reports no error, and
 * ConvertBack casts the value to string, which throws InvalidCastException for a non-string value.
 */
using System;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
	/// <summary>
	/// Converts <see cref="string"/>s into instances of <see cref="String"/>.
	/// </summary>
	public class StringConverter : ValueConverterBase
	{
		public override object ConvertOverride(object target, string value)
		{
			return value;
		}

		public override TypeResolverResult CanConvertOverride(string value)
		{
			return TypeResolverResult.NoError;
		}

		protected override string ConvertBackOverride(object source, object value)
		{
			return (string)value;
		}
	}
}
