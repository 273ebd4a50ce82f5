using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    /// <summary>
    /// Represents an object type and contains information about its properties and metadata.
    /// </summary>
    public class ObjectType : IObjectType
    {
        /// <summary>
        /// Gets or sets the default value for this type.
        /// </summary>
        public object DefaultValue { get; set; }
        /// <summary>
        /// Gets or sets a <see cref="Func{T}">constructor</see> for this type.
        /// </summary>
        public Func<object> Ctor { get; set; }
        /// <summary>
        /// Gets or sets the runtime type.
        /// </summary>
        public Type BaseType { get; set; }
        /// <summary>
        /// Determines whether the specified type is compatible (is assignment compatible) with this type.
        /// </summary>
        /// <param name="targetType">The target type.</param>
        /// <returns></returns>
        /// <remarks>
        /// When two types are compatible they are linked during the content model merge;
        /// no more than one branch of a choice can be compatible with any of the children of another node
        /// in the content graph.
        /// </remarks>
        public virtual TypeResolverResult IsCompatible(IObjectType targetType)
        {
            // A target that is not an ObjectType throws InvalidCastException here, and a null
            // target throws when its BaseType is read below.
            var t = (ObjectType)targetType;
            // The target's runtime type must be assignable to this one. With BaseType object a
            // string target passes, but with BaseType string an object target fails.
            return BaseType.IsAssignableFrom(t.BaseType)
                       ? TypeResolverResult.NoError
                       : new TypeResolverResult(ObjectResolverErrors.IncompatibleType);
        }

        /// <summary>
        /// Keyed by attribute name. It may stay null, which GetProperties treats as having no
        /// properties.
        /// </summary>
        internal Dictionary<String, IObjectProperty> Properties { get; set; }

        /// <summary>
        /// Registers a dynamic property for this type.
        /// </summary>
        /// <param name="property">The dynamic property.</param>
        public virtual void RegisterDynamicProperty(IObjectProperty property)
        {
            property = property.AssertParameterNotNull("property");
            // Dictionary.Add throws on a duplicate attribute name, so registering a name twice
            // fails instead of replacing the earlier property. Properties must be assigned before
            // this is called.
            Properties.Add(property.AttributeName, property);
        }

        /// <summary>
        /// Gets the list of properties defined by this type.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public virtual IEnumerable<IObjectProperty> GetProperties(object source)
        {
            // The source is not used at this level. A null dictionary yields an empty sequence
            // rather than throwing.
            return Properties != null ? Properties.Values : Enumerable.Empty<IObjectProperty>();
        }

        /// <summary>
        /// Creates a new instance for this type from a given element. The provided element
        /// is guaranteed to be compatible with this type (thus, its name will match this type element name).
        /// </summary>
        /// <returns></returns>
        public virtual object Constructor()
        {
            // Ctor must be set before any instance is created.
            return Ctor();
        }

        /// <summary>
        /// Gets or sets the content property.
        /// </summary>
        /// <value>The content property.</value>
        public IObjectCollectionProperty ContentProperty { get; set; }

        /// <summary>
        /// Resolves a property by name.
        /// </summary>
        /// <param name="name">See description.</param>
        /// <returns></returns>
        public virtual IObjectProperty ResolveProperty(string name)
        {
            // An unknown name gives null rather than throwing.
            return GeneralUtils.GetValueOrDefault(Properties, name, null);
        }

        /// <summary>
        /// Gets or sets the type resolver that created this instance.
        /// </summary>
        /// <value>The type resolver.</value>
        public ITypeResolver TypeResolver { get; set; }

        /// <summary>
        /// Hooks up to the <see cref="ObjectTypeResolver.OpenObjectBeginHandler"/> object type resolver event.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="element"></param>
        public virtual void OpenObject(object target, ScmlElement element)
        {
            ((ObjectTypeResolver)TypeResolver).OnOpenObject(target, element);
        }

        /// <summary>
        /// Hooks up to the <see cref="ObjectTypeResolver.OpenObjectEndHandler"/> object type resolver event.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="element"></param>
        public virtual void CloseObject(object target, ScmlElement element)
        {
            ((ObjectTypeResolver)TypeResolver).OnCloseObject(target, element);
        }

        /// <summary>
        /// Gets the simple type (model defined) converter used by this type
        /// when this element has simple content and doesn't have a location in the object model.
        /// </summary>
        /// <value>The converter.</value>
        public virtual IValueConverter DefaultConverter { get; internal set; }


        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return BaseType.FullName;
        }

        /// <summary>
        /// Gets or sets the discrete values.
        /// </summary>
        /// <value>The discrete values.</value>
        public IEnumerable<string> DiscreteValues { get; set; }

        /// <summary>
        /// Gets the list of simple or KVP.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        public virtual IEnumerable<IObjectProperty> GetSimpleProperties(object source = null)
        {
            // A property counts as simple if it has a converter of its own, or if it is neither a
            // collection nor complex. A complex property that has a converter is therefore listed
            // here and by GetComplexProperties too.
            return GetProperties(source).Where(p => p.Converter != EmptyValueConverter.Instance || (!(p is IObjectCollectionProperty) && !p.IsComplexProperty(source)));
        }

        /// <summary>
        /// Gets the complex properties.
        /// </summary>
        /// <param name="source">The source.</param>
        public virtual IEnumerable<IObjectProperty> GetComplexProperties(object source = null)
        {
            // Converters are not checked here; only the collection and complexity tests decide.
            return GetProperties(source).Where(p => !(p is IObjectCollectionProperty) && p.IsComplexProperty(source));
        }

        /// <summary>
        /// Gets the complex collection properties.
        /// </summary>
        /// <param name="source">The source.</param>
        public virtual IEnumerable<IObjectCollectionProperty> GetComplexCollectionProperties(object source = null)
        {
            // Only collections without a converter of their own count. ContentProperty is compared
            // by reference and left out, so it is exposed only through its own property.
            return GetProperties(source).OfType<IObjectCollectionProperty>().Where(p => p.Converter == EmptyValueConverter.Instance && p != ContentProperty);
        }
    }
}
