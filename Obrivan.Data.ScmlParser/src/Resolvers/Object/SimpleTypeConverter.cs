/*
 * Turns strings into values of a destination type, using the optional WPF sub converter's
 * ConvertBack or, without one, Convert.ChangeType. For a Nullable destination, the constructor
 * emits a small dynamic method: it unboxes the converted underlying value, passes it to the
 * Nullable constructor and boxes the result. Empty text then yields null. CanConvertOverride runs
 * the same conversion but reports failure as a result instead of throwing.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using WpfData = System.Windows.Data;
using Obrivan.Utils;
using Obrivan.Data.Resources;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
	/// <summary>
	/// Converts <see cref="string"/>s into instances of simple types and <see cref="Nullable{U}"/>s of them,
	/// optionally by means of a sub converter.
	/// </summary>
	public class SimpleTypeConverter : ValueConverterBase
	{
		private readonly WpfData.IValueConverter subConverter;
		private readonly Func<object, object> nullableCtor;

		public SimpleTypeConverter(Type destinationType, WpfData.IValueConverter subConverter)
		{
			destinationType.AssertParameterNotNull("destinationType");

			this.subConverter = subConverter;

			DestinationType = destinationType;

			// For Nullable<int>, InternalType becomes int, so the conversions below target int
			// before nullableCtor wraps the value.
			if (destinationType.IsGenericType && destinationType.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				InternalType = destinationType.GetGenericArguments().First();
				var instantiate = new DynamicMethod("ctor", typeof(object), new[] { typeof(object) });
				var builder = instantiate.GetILGenerator();

				builder.Emit(OpCodes.Ldarg_0);
				builder.Emit(OpCodes.Unbox_Any, InternalType);
				var ctor = destinationType.GetConstructor(new[] { InternalType }).AssertNotNull(ErrorMessages.NoConstructorWithSingleTypedParameter, destinationType.Name, InternalType.Name);
				builder.Emit(OpCodes.Newobj, ctor);
				builder.Emit(OpCodes.Box, DestinationType);
				builder.Emit(OpCodes.Ret);

				nullableCtor = GeneralUtils.CreateDelegate<Func<object, object>>(instantiate);
			}
			else
			{
				InternalType = destinationType;
			}
		}

		public Type DestinationType { get; private set; }

		public Type InternalType { get; private set; }

		public override object ConvertOverride(object target, string value)
		{
			// Only nullable destinations map null or empty text to null; for other types the text
			// reaches the conversion, where ChangeType of empty text to a numeric type throws a
			// FormatException.
			if (nullableCtor != null && string.IsNullOrEmpty(value))
			{
				return null;
			}
			// Example: with no sub converter and a Nullable<int> destination, "12" becomes a boxed
			// int 12 through ChangeType, which nullableCtor then wraps.
			var newValue = (subConverter != null ?
					subConverter.ConvertBack(value, InternalType, null, null) :
					System.Convert.ChangeType(value, InternalType));
			if (nullableCtor != null)
			{
				return nullableCtor(newValue);
			}
			return newValue;
		}

		public override TypeResolverResult CanConvertOverride(string value)
		{
			// Mirrors the empty-text check in ConvertOverride so that CanConvert and Convert agree
			// on nullable destinations.
			if (nullableCtor != null && string.IsNullOrEmpty(value))
			{
				return TypeResolverResult.NoError;
			}
			// The converted value is discarded; only whether the conversion throws decides the
			// result.
			try
			{
				if (subConverter != null)
				{
					subConverter.ConvertBack(value, InternalType, null, null);
				}
				else
				{
					System.Convert.ChangeType(value, InternalType);
				}
				return TypeResolverResult.NoError;
			}
			// every exception any conversion throws is suppressed
			catch (Exception)
			{
				return new TypeResolverResult(ObjectResolverErrors.CannotConvertStringToValue);
			}
		}

		protected override string ConvertBackOverride(object source, object value)
		{
            if(subConverter != null)
                return (string)subConverter.Convert(value, typeof(string), null, null);
            else
                return (string)System.Convert.ChangeType(value, typeof(string));
		}
	}
}
