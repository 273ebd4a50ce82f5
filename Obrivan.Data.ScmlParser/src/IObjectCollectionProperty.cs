using System.Collections.Generic;

namespace Obrivan.Data.ScmlParser
{
    /// <summary>
    /// A property holding a collection; its items are written as child elements.
    /// </summary>
    public interface IObjectCollectionProperty : IObjectProperty
    {
        /// <summary>
        /// Gets the resolver for the children's tags, or null to use the builder's own.
        /// </summary>
        ITypeResolver ChildTypeResolver { get; }

        TypeResolverResult IsElementTypeCompatible(IObjectType type);

        IEnumerable<object> GetValues(object source);

        object AddAll(object target, IEnumerable<object> values);
    }
}
