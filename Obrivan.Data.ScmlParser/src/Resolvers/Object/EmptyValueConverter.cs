/*
 * Singleton converter for members that have no string form: CanConvert always reports
 * CannotConvertStringToValue, and both directions return null. ObjectProperty.IsComplexProperty
 * compares against Instance by reference, so this one shared instance is what marks a property as
 * complex.
 */
using System;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public class EmptyValueConverter : IValueConverter 
    {
		private static readonly EmptyValueConverter instance = new EmptyValueConverter();
        public static EmptyValueConverter Instance { get { return instance; } }

    	private EmptyValueConverter() { }

        public TypeResolverResult CanConvert(string value)
        {
            return new TypeResolverResult(ObjectResolverErrors.CannotConvertStringToValue);
        }

        public object Convert(object target, string value)
        {
            return null;
        }

        public string ConvertBack(object source, object value)
        {
            return null;
        }
    }
}
