namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    /// <summary>
    /// Represents an object type that doesn't contain properties or collections; has only content and possibly attributes.
    /// </summary>
    public class SimpleObjectType : ObjectType
    {
        /// <summary>
        /// Backing cache for DefaultConverter, filled on first read.
        /// </summary>
        private IValueConverter defaultConverter;

        /// <summary>
        /// Resolves the specified property name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public override IObjectProperty ResolveProperty(string name)
        {
            // No attribute ever resolves to a property on this type, not even one added through
            // RegisterDynamicProperty.
            return null;
        }

        /// <summary>
        /// Gets the simple type (model defined) converter used by this type
        /// when this element has simple content and doesn't have a location in the object model.
        /// </summary>
        /// <value>The converter.</value>
        public override IValueConverter DefaultConverter
        {
            // Built through the resolver on first read, so TypeResolver must be an
            // ObjectTypeResolver by then. A null result is built again on the next read.
            get { return defaultConverter ?? (defaultConverter = ((ObjectTypeResolver)TypeResolver).BuildConverter(this, null)); }
        }
    }
}
