/*
 * Base for converters in which a subclass maps certain names to values and back, with every other
 * string or value handed to a wrapped converter. Each direction tries the subclass lookup first. A
 * name the subclass knows therefore wins over anything the base converter could parse from the
 * same text.
 */
using System;
using System.Windows.Controls;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
	public abstract class NamedValueConverter : ValueConverterBase
	{
		private IValueConverter baseConverter;
		public IValueConverter BaseConverter
		{
			get { return baseConverter; }
			private set { baseConverter = value; }
		}

		protected abstract bool GetValueFromName(string name, out object value);
		protected abstract bool GetNameFromValue(object value, out string name);

		protected NamedValueConverter(IValueConverter baseConverter)
		{
			BaseConverter = baseConverter;
		}

		public override object ConvertOverride(object target, string value)
		{
			object val;
			// A successful name lookup returns its value without consulting BaseConverter at all.
			if (GetValueFromName(value, out val))
				return val;
			return BaseConverter.Convert(target, value);
		}

		public override TypeResolverResult CanConvertOverride(string value)
		{
			object val;
			if (GetValueFromName(value, out val))
				return TypeResolverResult.NoError;
			return BaseConverter.CanConvert(value);
		}

		protected override string ConvertBackOverride(object source, object value)
		{
			string name;
			// A value the subclass cannot name falls through to BaseConverter.ConvertBack with the
			// same source.
			if (GetNameFromValue(value, out name))
				return name;
			return BaseConverter.ConvertBack(source, value);
		}
	}
}
