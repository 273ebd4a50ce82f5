/*
 * Converts between strings and Type objects with Type.GetType, formatting back through
 * GetSimpleAssemblyQualifiedName. Values that are not a Type convert back to null.
 */
using System;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    public class TypeConverter : ValueConverterBase 
    {
        public override object ConvertOverride(object target, string value)
        {
            return Type.GetType(value);
        }

        public override TypeResolverResult CanConvertOverride(string value)
        {
            // Type.GetType(string) returns null for a name it cannot find, so only input that
            // makes it throw is rejected here. An unknown name passes, and ConvertOverride then
            // returns null.
            try
            {
                Type.GetType(value);
                return TypeResolverResult.NoError;
            }
            catch (Exception)
            {
                return new TypeResolverResult(ObjectResolverErrors.CannotConvertStringToValue);
            }
        }

        protected override string ConvertBackOverride(object source, object value)
        {
            return value.IfIs((Type a) => a.GetSimpleAssemblyQualifiedName(), null);
        }
    }
}
