using Obrivan.Data.ScmlParser.Resolvers.Object;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// A property of an <see cref="IObjectType" />, written as an attribute or a property element.
    /// </summary>
    public interface IObjectProperty
    {
        /// <summary>
        /// Gets the attribute (or property element) name.
        /// </summary>
        string AttributeName { get; }

        /// <summary>
        /// Gets the converter of the property's text form.
        /// </summary>
        IValueConverter Converter { get; }

        IObjectType PropertyType { get; }

        IObjectType OwnerType { get; }

        object GetValue(object source);

        void SetValue(object destination, object value);

        bool IsDefaultValue(object source, object propertyValue);

        bool IsComplexProperty(object source);

        TypeResolverResult IsTypeCompatible(IObjectType type);
    }
}
