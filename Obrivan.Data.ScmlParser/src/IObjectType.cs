using System.Collections.Generic;
using Obrivan.Data.ScmlParser.Resolvers.Object;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// A type the builder can create from an element and the serializer can write back.
    /// </summary>
    public interface IObjectType
    {
        /// <summary>
        /// Gets the value that counts as not set.
        /// </summary>
        object DefaultValue { get; }

        /// <summary>
        /// Gets the converter for an element's inner text; <see cref="EmptyValueConverter.Instance" />
        /// when the type has no text form.
        /// </summary>
        IValueConverter DefaultConverter { get; }

        /// <summary>
        /// Gets the collection that receives the element's content children, or null.
        /// </summary>
        IObjectCollectionProperty ContentProperty { get; }

        /// <summary>
        /// Gets the resolver that created this type.
        /// </summary>
        ITypeResolver TypeResolver { get; }

        TypeResolverResult IsCompatible(IObjectType targetType);

        IObjectProperty ResolveProperty(string name);

        object Constructor();

        void OpenObject(object target, ScmlElement element);

        void CloseObject(object target, ScmlElement element);

        IEnumerable<IObjectProperty> GetSimpleProperties(object source);

        IEnumerable<IObjectProperty> GetComplexProperties(object source);

        IEnumerable<IObjectCollectionProperty> GetComplexCollectionProperties(object source);
    }
}
