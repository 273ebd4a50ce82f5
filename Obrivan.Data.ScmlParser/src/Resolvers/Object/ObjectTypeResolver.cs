using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml.Serialization;
using Obrivan.Data.Resources;
using Obrivan.Metadata.ScmlParser;
using Obrivan.Utils;
using System.ComponentModel;
using Obrivan.Converters;
using Obrivan.Data.ScmlParser;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    /// <summary>
    /// Provides a base class to create <see cref="IObjectType"/> instances using reflection.
    /// </summary>
    /// <remarks>
    /// This is the primary means to resolve types in libraries. The <see cref="TypeResolver"/> 
    /// is used to determine the Qname of an element. <see cref="ObjectTypeResolver"/> first 
    /// calls TypeResolver to resolve the Qname to a type. It then looks at the Type to build the actual 
    /// <see cref="ObjectType"/> object.
    /// </remarks>
    public class ObjectTypeResolver : ITypeResolver
    {
        /// <summary>
        /// Gets and sets the default namespace resolver.
        /// </summary>
        public ITagTypeResolver defaultNamespaces
        {
            get;
            private set;
        }

        /// <summary>
        /// Registers a converter type for the default <see cref="IValueConverter"/>s.
        /// </summary>
        /// <typeparam name="TType">The type to convert</typeparam>
        /// <typeparam name="TConverter">The type of converter. This must be of type <see cref="IValueConverter"/> and support a default constructor.</typeparam>
        public void RegisterConverter<TType, TConverter>()
        {
            defaultConverterTypes[typeof(TType)] = typeof(TConverter);
        }

        // Private Instance Members
        //////////////////////////////////////////////////
        /// <summary>
        /// Caches types for fast lookups.
        /// </summary>
        private readonly Dictionary<string, IObjectType> _CachedTypes = new Dictionary<string, IObjectType>();
        /// <summary>
        /// Set of simple types. No new types are necessary when referencing these types.
        /// </summary>
        private readonly HashSet<Type> SimpleTypes = new HashSet<Type>()
        {
            typeof(string), typeof(char), 
            typeof(bool), typeof(bool?),

            typeof(byte), typeof(int), typeof(uint), 
            typeof(short), typeof(ushort), typeof(long), 
            typeof(ulong), typeof(byte?), typeof(int?), 
            typeof(uint?), typeof(short?), typeof(ushort?), 
            typeof(long?), typeof(ulong?),
            
            typeof(float), typeof(double),
            typeof(float?), typeof(double?),

            typeof(Type),
        };
        /// <summary>
        /// The defaut converter types used by <see cref="ObjectTypeResolver"/>.
        /// </summary>
        private readonly Dictionary<Type, Type> defaultConverterTypes = new Dictionary<Type, Type>()
        {
            { typeof(Type), typeof(TypeConverter) }
        };
        /// <summary>
        /// Cached invoker instance.
        /// </summary>
        private readonly GenericMethodInvoker<ObjectTypeResolver> buildCollectionpropInvoker = new GenericMethodInvoker<ObjectTypeResolver>("BuildDictionaryPropertyGeneric");

        public ObjectTypeResolver(ITagTypeResolver defaultNamespaces)
        {
            this.defaultNamespaces = defaultNamespaces;
        }

        /// <summary>
        /// Retrieves the member type from the specified member info.
        /// <para/>
        /// MemberInfo is an actually a Field or Property in the case of this framework.
        /// </summary>
        /// <param name="mi">The member to get the MemberType of. Can only be a Field or Property.</param>
        /// <returns>The Type of the Member. If the <see cref="ScmlPropertyInfoAttribute"/> is used, 
        /// then this will check for a concrete type and return that instead.</returns>
        /// <remarks>
        /// This will check for <see cref="ScmlPropertyInfoAttribute"/> instances. If one is found
        /// then the ConcreteType is returned in lieu of the actual type. If the actual type is null
        /// then the <see cref="ScmlPropertyInfoAttribute"/>'s ConcreteType is returned instead.
        /// </remarks>
        protected virtual Type GetMemberType(MemberInfo mi)
        {
            // A ConcreteType on ScmlPropertyInfoAttribute takes priority over the declared type,
            // so an interface or abstract member can still be built and given a converter for a
            // concrete type.
            return ReflectionUtils.GetAttributeValue<Type, ScmlPropertyInfoAttribute>(mi, a => a.ConcreteType)
                ?? ReflectionUtils.GetMemberType(mi);
        }

        /// <summary>
        /// Resolves the specified type to get the <see cref="IObjectType" /> instance.
        /// </summary>
        /// <param name="type">The SCML type name.</param>
        /// <returns>The resolver -specific <see cref="IObjectType"/> instance to represent the specified type.</returns>
        /// <exception cref="System.ArgumentNullException">If the type is null.</exception>
        public IObjectType ResolveType(Type type)
        {
            IObjectType ret;
            // The cache key is the full type name, so two types with the same full name from
            // different assemblies share one entry.
            string name = type.AssertParameterNotNull("type").FullName;

            // Attempt to find cached value first
            if (!_CachedTypes.TryGetValue(name, out ret))
            {
                // didn't find cached value. Create it and populate its properties. Then store it.
                _CachedTypes[name] = ret = CreateObjectType(type); PopulateProperties(ret);
            }
            return ret;
        }

        /// <summary>
        /// Returns the name of the element that the specified <paramref name="type"/> should be 
        /// serialized to based on the type name resolver.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="ParserException">If no element name can be resolved.</exception>
        /// <remarks>
        /// This is used mostly by the serializer to serialize elements. The <paramref name="type"/> 
        /// is the <see cref="IObjectType"/> instance in the model that needs to have an element name created.
        /// </remarks>
        public string TypeToTagName(IObjectType type)
        {
            Type t = ((ObjectType)type).BaseType;
            return defaultNamespaces.GetNameFromType(t);
        }

        /// <summary>
        /// Resolves a tag name to a type.
        /// </summary>
        /// <param name="tagName">The name of the tag</param>
        /// <returns>The type</returns>
        /// <exception cref="ParserException">If the <paramref name="tagName" /> could not be resolved.</exception>
        public IObjectType ResolveTagName(string tagName)
        {
            // Unknown tag names return null instead of throwing.
            Type t = defaultNamespaces.GetTypeFromName(tagName); if (t == null) return null;
            string name = t.FullName;

            // Attempt to find cached value first
            IObjectType ret;
            if (!_CachedTypes.TryGetValue(name, out ret))
            {
                // didn't find cached value. Create it and populate its properties. Then store it.
                _CachedTypes[name] = ret = CreateObjectType(t); PopulateProperties(ret);
            }
            return ret;
        }

        /// <summary>
        /// Creates the specified type
        /// </summary>
        /// <param name="type">The CLR type to represent as a <see cref="IObjectType" /> instance.</param>
        /// <returns></returns>
        protected virtual IObjectType CreateObjectType(Type type)
        {
            if (type == null) return null;
            // Simple types
            else if (SimpleTypes.Contains(type))
            {
                return BuildSimpleObjectType(type);
            }
            // Enum types
            else if (type.IsEnum)
            {
                return BuildEnumTypeObject(type);
            }
            // Complex Types
            return BuildComplexObjectType(type);
        }
        /// <summary>
        /// Builds the enum type object which is a simple type.
        /// </summary>
        /// <param name="type">The type to build.</param>
        /// <returns>The created object.</returns>
        private IObjectType BuildEnumTypeObject(Type type)
        {
            return new SimpleObjectType()
            {
                BaseType = type,
                DefaultValue = type.GetDefaultValue(),
                DiscreteValues = BuildDiscreteValues(type),
                TypeResolver = this
            };
        }
        /// <summary>
        /// Creates the <see cref="IObjectType" /> instance for the specified type.
        /// </summary>
        /// <param name="type">The CLR type to represent as a complex <see cref="IObjectType" /> object.</param>
        /// <returns>A <see cref="IComplexObjectType" /> instance.</returns>
        /// <remarks>This creates a complex object. The returned instance must be a <see cref="ObjectType" /> instance.</remarks>
        protected virtual IObjectType BuildComplexObjectType(Type type)
        {
            return new ObjectType()
            {
                TypeResolver = this,
                BaseType = type,
                DefaultValue = type.GetDefaultValue(),
                Ctor = BuildConstructor(type),
                DiscreteValues = BuildDiscreteValues(type)
            };
        }
        /// <summary>
        /// Builds the discrete values.
        /// </summary>
        /// <param name="type">The type to build the discrete values for.</param>
        /// <returns>An IEnumerable of strings respesentig the discrete values this type can have.</returns>
        /// <remarks>
        /// This handles Nullable&lt;&gt;, bool and enums.
        /// </remarks>
        protected virtual IEnumerable<string> BuildDiscreteValues(Type type)
        {
            type.AssertParameterNotNull("type");

            // If it is nullable, check for that, then resolve the type parameter.
            IEnumerable<string> ret = Enumerable.Empty<string>();

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments().First();
                // A nullable type adds "Null", then is reduced to its inner type so that bool?
                // also gives True/False and an enum? gives its names.
                ret = ret.Union(new[] { "Null" });
            }

            if (type.IsEnum)
            {
                // Enum values are listed by name via ToString; combined flag values that have no
                // name of their own do not appear. Union drops duplicate names.
                ret = ret.Union(Enum.GetValues(type).OfType<object>().Select(v => v.ToString()).ToArray());
            }

            if (type == typeof(bool)) ret = ret.Union(new[] { "True", "False" });

            return ret;
        }
        /// <summary>
        /// Builds the simple type for the specified type.
        /// </summary>
        /// <param name="type">The type to build the simple type object from.</param>
        /// <returns></returns>
        protected virtual IObjectType BuildSimpleObjectType(Type type)
        {
            return new SimpleObjectType()
            {
                BaseType = type,
                DefaultValue = type.GetDefaultValue(),
                TypeResolver = this,
                DiscreteValues = BuildDiscreteValues(type)
            };

        }
        /// <summary>
        /// Iterates the properties of the specified object type and establishes metadata on it.
        /// </summary>
        /// <param name="objectType">The object type instance to iterate the properties for and to "Populate" this instance.</param>
        protected virtual void PopulateProperties(IObjectType objectType)
        {
            // Skip simple object types
            if (objectType is SimpleObjectType) return;

            // Only ObjectType instances get properties; other IObjectType kinds are left as they
            // are.
            objectType.IfIs<ObjectType>(a => PopulateObjectProperties(a));
        }
        /// <summary>
        /// Gets the content property using the <see cref="ContentPropertyAttribute" />.
        /// </summary>
        /// <param name="type">The type to resolve.</param>
        /// <returns>The property or field to be used as the content.</returns>
        public virtual MemberInfo GetContentProperty(Type type)
        {
            type = type.AssertParameterNotNull("type");

            string contentPropName = type.GetAttributeValue<string, ContentPropertyAttribute>(c => c.Name);
            if (contentPropName != null)
            {
                // The content member is looked up as a public property first, then as a public
                // field with the same name; if neither exists this returns null even though the
                // attribute is present.
                var ret = (MemberInfo)type.GetProperty(contentPropName);
                if (ret == null)
                {
                    ret = type.GetField(contentPropName);
                }
                return ret;
            }
            return null;
        }
        /// <summary>
        /// Gets the adder info for the specified property.
        /// </summary>
        /// <param name="info">The property to resolve.</param>
        /// <returns>The adder info of the underlying property.</returns>
        protected virtual AdderInfo GetCollectionPropertyAdderInfo(MemberInfo info)
        {
            return AdderInfo.Create(info, this);
        }
        /// <summary>
        /// Determines if the property is serializable.
        /// </summary>
        /// <param name="pi">The member info to check.</param>
        /// <returns>True if the property is serializable; otherwise, False.</returns>
        /// <remarks>
        /// This checks for the <see cref="XmlIgnoreAttribute"/> as well as
        /// checking to see if the property is public (case covered by FieldInfo.
        /// </remarks>
        protected virtual bool IsPropertySerializable(MemberInfo mi)
        {
            // Check for the xml ignore condition.
            if (mi.IsDefined<XmlIgnoreAttribute>(true)) return false;

            var serializePrivate = mi.GetAttributeValue<bool, ScmlPropertyInfoAttribute>(a => a.SerializePrivate, false);

            PropertyInfo propInfo = mi as PropertyInfo;
            if (propInfo != null)
            {
                // Indexers cannot be mapped to a single attribute or element, so they are never
                // serialized.
                if (propInfo.GetIndexParameters().Any()) return false;

                var getMethod = propInfo.GetGetMethod(true);
                // A property needs both a getter and a setter. Non-public accessors are allowed
                // only when SerializePrivate is true; a read-only property is always skipped.
                if (getMethod == null || (
                       (getMethod.IsAssembly
                       || getMethod.IsPrivate
                       || getMethod.IsFamily
                       || getMethod.IsFamilyAndAssembly
                       || getMethod.IsFamilyOrAssembly) && !serializePrivate))
                    return false;

                var setMethod = propInfo.GetSetMethod(true);
                if (setMethod == null || ((setMethod.IsAssembly
                           || setMethod.IsPrivate
                           || setMethod.IsFamily
                           || setMethod.IsFamilyAndAssembly
                           || setMethod.IsFamilyOrAssembly) && !serializePrivate))
                    return false;

                return true;
            }

            // Anything that is not a property is assumed to be a field; any other member kind
            // throws InvalidCastException here.
            FieldInfo fieldInfo = (FieldInfo)mi;

            // Internal fields (IsAssembly) are not in this list, so they pass this check without
            // SerializePrivate.
            if ((fieldInfo.IsPrivate
                   || fieldInfo.IsFamily
                   || fieldInfo.IsFamilyAndAssembly
                   || fieldInfo.IsFamilyOrAssembly) && !serializePrivate) return false;

            // Static fields are never serialized, even when SerializePrivate is set.
            return !fieldInfo.IsStatic;
        }
        /// <summary>
        /// Builds the property information.
        /// </summary>
        /// <param name="pi">The MemberInfo object to process.</param>
        /// <param name="objectType">The object type to set as this object's parent.</param>
        /// <returns>An IObjectProperty instance.</returns>
        public IObjectProperty BuildProperty(MemberInfo pi, ObjectType objectType)
        {
            // Resolve the type of the object the property is on.
            Type t = GetMemberType(pi);
            AdderInfo collectionInfo = GetCollectionPropertyAdderInfo(pi);

            // Generic dictionary
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>) ? BuildDictionaryProperty(objectType, pi)
                // General object collection
                : collectionInfo.IsCollectionProperty ? BuildCollectionProperty(objectType, pi, collectionInfo)
                // Must be Simple Property
                : BuildSimpleProperty(objectType, pi);
        }
        /// <summary>
        /// Populates the specified object type propertie with <see cref="IObjectProperty" /> instances.
        /// </summary>
        /// <param name="objectType">The object type to build properties for.</param>
        /// <remarks>
        /// This checks for the <see cref="ScmlIgnorePropertyAttribute" /> on the object and uses it to filter
        /// the properties.
        /// </remarks>
        protected virtual void PopulateObjectProperties(ObjectType objectType)
        {
            objectType = objectType.AssertParameterNotNull("objectType"); // get the type-safe version of the object.

            // query both properties and fields and union them to a single list.
            var Pinfo = objectType.BaseType.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                            .Union(objectType.BaseType.GetFields().Cast<MemberInfo>());

            // ScmlIgnorePropertyAttribute on the class lists member names to skip, which also
            // covers members inherited from base classes that cannot be marked with XmlIgnore.
            HashSet<string> ignoredProperties = new HashSet<string>(
                    ReflectionUtils.GetCustomAttributes<ScmlIgnorePropertyAttribute>(objectType.BaseType).Select(a => a.Name));

            var properties = Pinfo
                    .Where(pi => !ignoredProperties.Contains(pi.Name))
                    .Where(pi => IsPropertySerializable(pi))
                    .Select(pi => BuildProperty(pi, objectType));

            // Set the objects dictionary.
            objectType.Properties = properties.ToDictionary(p => p.AttributeName);

            // Build the converter
            objectType.DefaultConverter = BuildConverter(objectType.BaseType);


            MemberInfo contentPropertyInfo = GetContentProperty(objectType.BaseType);
            if (contentPropertyInfo != null)
            {
                // The cast fails if the content member was built as a simple property rather than
                // a collection, and the result is null if the content member was filtered out.
                objectType.ContentProperty = (IObjectCollectionProperty)objectType.Properties.Values
                                                .OfType<ObjectProperty>()
                                                .FirstOrDefault(p => p.Member == contentPropertyInfo);
            }
        }

        static Type GetType(string typeName)
        {
            return Type.GetType(typeName);
        }
        
        /// <summary>
        /// Builds a simple property which contains a simple type.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <param name="pi">The property info which describes the property to build.</param>
        /// <returns>An IObjectProperty instance</returns>
        protected virtual IObjectProperty BuildSimpleProperty(ObjectType objectType, MemberInfo pi)
        {
            pi = pi.AssertParameterNotNull("pi");
            objectType = objectType.AssertParameterNotNull("objectType");

            return new ObjectProperty()
            {
                Member = pi,
                OwnerType = objectType,
                Converter = BuildConverter(objectType, pi),
                AttributeName = pi.GetAttributeValue<string, XmlAttributeAttribute>(a => a.AttributeName)
                        ?? pi.GetAttributeValue<string, XmlElementAttribute>(a => a.ElementName, pi.Name),
                PropertyType = objectType.TypeResolver.ResolveType(GetMemberType(pi)),
                Getter = BuildGetter(objectType.BaseType, pi),
                IsSpecified = BuildIsSpecified(objectType.BaseType, pi),
                Setter = BuildSetter(objectType.BaseType, pi),
                DefaultValueGetter = BuildDefaultValueGetter(objectType, GetDefaultValueMember(objectType, pi))
            };
        }
        /// <summary>
        /// Builds the value converter for the specified object type and member info.
        /// </summary>
        /// <param name="objType">The object type the property is for.</param>
        /// <param name="pi">The member info to use. This is a type argument.</param>
        /// <returns>A System.Windows.Data.IValueConverter instance.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// If the object is null
        /// </exception>
        public virtual IValueConverter BuildConverter(ObjectType objType, MemberInfo pi)
        {
            objType = objType.AssertParameterNotNull("objType");

            Type converterType;
            Type mtype = pi != null ? GetMemberType(pi) : objType.BaseType;

            // Registered converters win over TypeConverterAttribute. When pi is null the owner's
            // own type is used instead of the member type.
            defaultConverterTypes.TryGetValue(mtype, out converterType);

            if (converterType == null)
            {
                string converterTypeName = pi != null
                    ? (pi.GetAttributeValue<string, TypeConverterAttribute>(a => a.ConverterTypeName)
                        ?? GetMemberType(pi).GetAttributeValue<string, TypeConverterAttribute>(a => a.ConverterTypeName))
                    : null;
                // Type.GetType resolves only assembly-qualified names or types in the calling or
                // core assembly; an unresolved name gives null, which falls back to the built-in
                // converters.
                converterType = converterTypeName != null ? GetType(converterTypeName) : null;
            }
            return BuildConverter(mtype, converterType);
        }
        /// <summary>
        /// Builds the value converter for the specified type.
        /// </summary>
        /// <param name="type">The type to construct the converter for.</param>
        /// <returns>An instance of the requested type or null if one cannot be deteremined.</returns>
        public virtual IValueConverter BuildConverter(Type type)
        {
            string converterTypeName = type.GetAttributeValue<string, TypeConverterAttribute>(a => a.ConverterTypeName);
            Type converterType = converterTypeName != null ? GetType(converterTypeName) : null;

            return BuildConverter(type, converterType);
        }

        /// <summary>
        /// Gets simple type converter.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        protected virtual System.Windows.Data.IValueConverter GetSimpleTypeConverter(Type type)
        {
            if (type == typeof(float) || type == typeof(float?))
            {
                return new FloatConverter();
            }
            return null;

        }
        /// <summary>
        /// Builds the value converter for the specified type and converter.
        /// </summary>
        /// <param name="type">The type to build the converter for.</param>
        /// <param name="converterType">The type of the converter to be used.</param>
        /// <returns>An instance of a IValueConverter or null if one cannot be deterined.</returns>
        public virtual IValueConverter BuildConverter(Type type, Type converterType)
        {
            type = type.AssertParameterNotNull("type");

            // no converter was supplied. Determine if we have a typed converter for the type required.
            if (converterType == null)
            {
                // Is the value an Enum
                if (type.IsEnum || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)
                                    && type.GetGenericArguments().First().IsEnum))
                {
                    return new EnumConverter(type);
                }
                // Determine if the type is a simple value
                else if (SimpleTypes.Contains(type))
                {
                    return new SimpleTypeConverter(type, GetSimpleTypeConverter(type));
                }

                return EmptyValueConverter.Instance;
            }


            // First Constructor : Converter(Type)
            var ctor = converterType.GetConstructor(new[] { typeof(Type) });
            if (ctor == null) // Second : Default Constructor
                return (IValueConverter)
                    converterType.GetConstructor(new Type[0]).AssertNotNull(ErrorMessages.TypeMustHaveDefaultConstructor, converterType)
                    .Invoke(new object[0]);

            return (IValueConverter)ctor.Invoke(new object[] { type });
        }
        /// <summary>
        /// Determines the member info for the default value. This checks for a _Default field or property.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="originalProperty"></param>
        /// <returns></returns>
        protected virtual MemberInfo GetDefaultValueMember(ObjectType type, MemberInfo originalProperty)
        {
            type = type.AssertParameterNotNull("type");
            originalProperty = originalProperty.AssertParameterNotNull("originalProperty");

            string memberName = GetMemberName(type, originalProperty);
            // The "<Name>_Default" member is looked up by the serialized name, not the CLR name,
            // so renaming the XmlElement/XmlAttribute also changes which default member is found.
            MemberInfo ret = type.BaseType.GetProperty(memberName + "_Default",
                                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (ret == null)
            {
                ret = type.BaseType.GetField(memberName + "_Default",
                                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }


            return ret;
        }

        /// <summary>
        /// Gets the name of the member either from the XmlElement/XmlAttributeAttribute or the member info.
        /// </summary>
        /// <param name="objType"></param>
        /// <param name="pi"></param>
        public virtual string GetMemberName(ObjectType objType, MemberInfo pi)
        {
            pi = pi.AssertParameterNotNull("pi");


            // The order is XmlAttribute, then XmlElement, then XmlArray, then the member name
            // itself.
            return pi.GetAttributeValue<string, XmlAttributeAttribute>(a => a.AttributeName)
                        ?? pi.GetAttributeValue<string, XmlElementAttribute>(a => a.ElementName)
                        ?? pi.GetAttributeValue<string, XmlArrayAttribute>(a => a.ElementName, pi.Name);
        }

        /// <summary>
        /// Builds the dictionary collection property.
        /// </summary>
        /// <param name="objType">the object which will own the member</param>
        /// <param name="pi">The member info of the dictionary property</param>
        /// <returns>The object collection property instance for the value.</returns>
        protected virtual IObjectProperty BuildDictionaryProperty(ObjectType objType, MemberInfo pi)
        {
            // The dictionary's key and value types become the generic arguments of
            // BuildDictionaryPropertyGeneric, through the cached invoker bound to that method
            // name; renaming the method breaks this lookup.
            return (IObjectProperty)buildCollectionpropInvoker.Invoke(GetMemberType(pi).GetGenericArguments(), this, objType, pi);
        }
        /// <summary>
        /// Builds the dictionary collection property.
        /// </summary>
        /// <param name="objType">the object which will own the member</param>
        /// <param name="pi">The member info of the dictionary property</param>
        /// <typeparam name="TKey">The key type</typeparam>
        /// <typeparam name="TValue">The value type</typeparam>
        /// <returns>The object collection property instance for the value.</returns>
        protected virtual IObjectProperty BuildDictionaryPropertyGeneric<TKey, TValue>(ObjectType objType, MemberInfo pi)
        {
            objType = objType.AssertParameterNotNull("objType");
            pi = pi.AssertParameterNotNull("pi");

            return new DictionaryCollectionProperty<TKey, TValue>(this)
            {
                Member = pi,
                OwnerType = objType,
                AttributeName = GetMemberName(objType, pi),
                PropertyType = objType.TypeResolver.ResolveType(GetMemberType(pi)),
                Getter = BuildGetter(objType.BaseType, pi),
                IsSpecified = BuildIsSpecified(objType.BaseType, pi),
                Setter = BuildSetter(objType.BaseType, pi),
                Converter = BuildConverter(objType, pi),
                DefaultValueGetter = BuildDefaultValueGetter(objType, GetDefaultValueMember(objType, pi)),
            };
        }
        /// <summary>
        /// Builds the collection property.
        /// </summary>
        /// <param name="objType">The object type that is hosting the member</param>
        /// <param name="pi">The member info for the collection member.</param>
        /// <param name="adderInfo">The adderInfo.</param>
        /// <returns>The object collection property instance for the value.</returns>
        protected virtual IObjectProperty BuildCollectionProperty(ObjectType objType, MemberInfo pi, AdderInfo adderInfo)
        {
            objType = objType.AssertParameterNotNull("objType");
            pi = pi.AssertParameterNotNull("pi");
            adderInfo = adderInfo.AssertParameterNotNull("adderInfo");

            return new ObjectCollectionProperty()
            {
                Member = pi,
                OwnerType = objType,
                AttributeName = GetMemberName(objType, pi),
                PropertyType = objType.TypeResolver.ResolveType(GetMemberType(pi)),
                Adder = adderInfo.Adder,
                AllValuesGetter = adderInfo.AllValuesGetter,
                Getter = BuildGetter(objType.BaseType, pi),
                IsSpecified = BuildIsSpecified(objType.BaseType, pi),
                Setter = BuildSetter(objType.BaseType, pi),
                AllValueSetter = adderInfo.AllValuesSetter,
                Converter = BuildConverter(objType, pi),
                Inserter = adderInfo.Inserter,
                Remover = adderInfo.Remover,
                ElementType = ResolveType(adderInfo.ElementType),
                DefaultValueGetter = BuildDefaultValueGetter(objType, GetDefaultValueMember(objType, pi)),
            };
        }
        /// <summary>
        /// Called by the <see cref="Serializer"/> when it begins to open an object. 
        /// </summary>
        /// <param name="target">The object instance being operated upon.</param>
        /// <param name="element">The source element from the SCML that created this element.</param>
        /// <remarks>
        /// This is useful to fire events or do management tasks such as tracking.
        /// </remarks>
        protected internal virtual void OnOpenObject(object target, ScmlElement element)
        {
            if (element == null) return;
            // The document is assigned before the element so an owner can rely on it when its
            // element is set.
            target.IfIs<IScmlDocumentOwner, ScmlDocument>(a => a.ScmlDocument = element.Document);
            // Property elements and ordinary elements are reported through different interfaces,
            // so an object only receives the kind of element it asks for.
            if (element.IsPropertyElement)
            {
                var elementOwner = target as IScmlPropertyElementOwner;
                if (elementOwner != null)
                {
                    elementOwner.ScmlPropertyElement = element;
                }
            }
            else
            {
                var elementOwner = target as IScmlElementOwner;
                if (elementOwner != null)
                {
                    elementOwner.ScmlElement = element;
                }
            }
        }
        /// <summary>
        /// Called by the <see cref="Serializer"/> when it finishes setting all the object's property values. 
        /// </summary>
        /// <param name="target">The object instance being operated upon.</param>
        /// <param name="element">The source element from the SCML that created this element.</param>
        /// <remarks>
        /// This is useful to fire events or do management tasks such as tracking.
        /// </remarks>
        protected internal virtual void OnCloseObject(object target, ScmlElement element)
        {
        }
        /// <summary>
        /// Called immediately by the <see cref="Serializer"/> after the object has been created.
        /// </summary>
        /// <param name="target">The object instance being operated upon.</param>
        /// <param name="element">The source element from the SCML that created this element.</param>
        /// <remarks>
        /// This is useful to fire events or do management tasks such as tracking. This is called before any
        /// of the attributes have been called and before the element is filled.
        /// </remarks>
        protected internal virtual void OnObjectCreated(object target, ScmlElement element)
        {

        }
        /// <summary>
        /// Gets all object types.
        /// </summary>
        /// <remarks>This retrieves a list of all object types via the defaultNamespaces type resolvers</remarks>
        public IEnumerable<IObjectType> AllObjectTypes
        {
            get
            {
                // Each tag type goes through ResolveTagName, so enumerating this fills the cache;
                // a tag that cannot be resolved gives a null entry.
                return defaultNamespaces.AllTagTypes.Select(ResolveTagName);
            }
        }
        /// <summary>
        /// Gets all object types that have been cached by use of <see cref="ResolveType"/> or
        /// <see cref="ResolveTagName"/>
        /// </summary>
        public IEnumerable<IObjectType> CachedObjectTypes
        {
            get
            {
                // This is the live cache, not a copy; resolving a new type while enumerating it
                // makes the enumeration fail.
                return _CachedTypes.Values;
            }
        }

        #region Delegate Builders



        protected virtual Func<object> BuildConstructor(Type type)
        {
            type = type.AssertParameterNotNull("type");

            if (type.IsAbstract) return null;
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { }, new ParameterModifier[] { });

            if (ctor == null) return null;

            // The final true skips visibility checks, so the emitted constructor call can reach
            // non-public parameterless constructors. Returns null for abstract types or when no
            // parameterless constructor exists; callers must treat a null Ctor as "cannot create".
            DynamicMethod il = new DynamicMethod("ctor", typeof(object), new Type[0], true);
            var emitter = il.GetILGenerator();

            // Newobj on a value type leaves an unboxed struct on the stack while the method
            // returns object; this emitter has no Box step, so it relies on the resolved type
            // being a reference type.
            emitter.Emit(OpCodes.Newobj, ctor);

            emitter.Emit(OpCodes.Ret);

            return (Func<object>)il.CreateDelegate(typeof(Func<object>));


        }

        protected virtual Func<object, object> BuildDefaultValueGetter(ObjectType type, MemberInfo memberInfo)
        {
            // Default value members are located by GetDefaultValueMember, but this builder always
            // returns null, so no default value getter is ever produced here.
            return null;

        }
        protected virtual Func<object, bool> BuildIsSpecified(Type type, MemberInfo memberInfo)
        {
            type = type.AssertParameterNotNull("type");
            memberInfo = memberInfo.AssertParameterNotNull("propertyInfo");

            // Find the field/property specified.
            PropertyInfo specPropInfo = type.GetProperty(memberInfo.Name + "Specified");
            // A bool "<Name>Specified" property controls whether the member is written. Without
            // one, only arrays get a check: a null or zero-length array counts as not specified,
            // and every other member gets no check at all (null).
            if (specPropInfo == null || specPropInfo.PropertyType != typeof(bool))
            {
                // If the type is not an array, then exit. We don't want to add the "specified" check
                // if it is not required.
                if (!memberInfo.GetMemberType().IsArray) return null;

                Func<object, object> getter = BuildGetter(type, memberInfo);
                // otherwise, determine if we should perform the check.
                return o =>
                {
                    object val = getter(o);
                    return val != null && ((Array)val).Length > 0;
                };
            }

            DynamicMethod il = new DynamicMethod("getSpec", typeof(bool), new Type[] { typeof(object) }, true);
            ILGenerator emitter = il.GetILGenerator();

            emitter.Emit(OpCodes.Ldarg_0);
            // Callvirt on the Specified getter uses GetGetMethod() with no argument, so a
            // non-public Specified property is not found above and falls through to the array
            // rule.
            emitter.Emit(OpCodes.Castclass, type);
            emitter.Emit(OpCodes.Callvirt, specPropInfo.GetGetMethod());
            emitter.Emit(OpCodes.Ret);

            return GeneralUtils.CreateDelegate<Func<object, bool>>(il);
        }
        protected virtual Func<object, object> BuildGetter(Type type, MemberInfo memberInfo)
        {
            return memberInfo.CaseType<MemberInfo, PropertyInfo, Func<object, object>>(
                a => BuildPropertyGetter(type, a))
            .CaseType<FieldInfo>(a => BuildFieldGetter(type, a))
            .DefaultThrow(ErrorMessages.MustBeFiledOrProperty)
            .Result;
        }

        private static Func<object, object> BuildFieldGetter(Type t, FieldInfo fieldInfo)
        {
            DynamicMethod il = new DynamicMethod("get", typeof(object), new[] { typeof(object) }, true);
            ILGenerator emitter = il.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Castclass, t);
            emitter.Emit(OpCodes.Ldfld, fieldInfo);
            // Value-type fields are boxed so the delegate can return object; for a Nullable<T>
            // field this boxes to null when it has no value.
            if (fieldInfo.FieldType.IsValueType)
            {
                emitter.Emit(OpCodes.Box, fieldInfo.FieldType);
            }

            emitter.Emit(OpCodes.Ret);

            return GeneralUtils.CreateDelegate<Func<object, object>>(il);
        }

        private static Func<object, object> BuildPropertyGetter(Type t, PropertyInfo propertyInfo)
        {
            DynamicMethod il = new DynamicMethod("get", typeof(object), new[] { typeof(object) }, true);
            ILGenerator emitter = il.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Castclass, t);
            // GetGetMethod(true) includes non-public getters, matching IsPropertySerializable
            // which admits them when SerializePrivate is set.
            emitter.Emit(OpCodes.Callvirt, propertyInfo.GetGetMethod(true));
            if (propertyInfo.PropertyType.IsValueType)
            {
                emitter.Emit(OpCodes.Box, propertyInfo.PropertyType);
            }

            emitter.Emit(OpCodes.Ret);

            return GeneralUtils.CreateDelegate<Func<object, object>>(il);
        }
        protected virtual Action<object, object> BuildSetter(Type type, MemberInfo memberInfo)
        {

            return memberInfo.CaseType<MemberInfo, PropertyInfo, Action<object, object>>(
                a => BuildPropertySetter(type, a))
            .CaseType<FieldInfo>(a => BuildFieldSetter(type, a))
            .DefaultThrow(ErrorMessages.MustBeFiledOrProperty)
            .Result;
        }

        private static Action<object, object> BuildPropertySetter(Type t, PropertyInfo propertyInfo)
    {
        var actualSetter = propertyInfo.GetSetMethod(true);
        // A property with no setter at any visibility yields a null setter, so callers must check
        // Setter before use.
        if (actualSetter == null) return null;

        DynamicMethod il = new DynamicMethod("set", typeof(void), new[] { typeof(object), typeof(object) }, true);

        ILGenerator emitter = il.GetILGenerator();

        emitter.Emit(OpCodes.Ldarg_0);
        // The target is cast to the owner type passed in, not the declaring type of the member, so
        // the owner must be the declaring type or derive from it.
        emitter.Emit(OpCodes.Castclass, t);
        emitter.Emit(OpCodes.Ldarg_1);
        // Value types must be unboxed with Unbox_Any; passing a null value for a non-nullable
        // value type throws at call time. Reference types get Castclass, so a value of the wrong
        // type throws InvalidCastException rather than corrupting the object.
        if (propertyInfo.PropertyType.IsValueType)
        {
            emitter.Emit(OpCodes.Unbox_Any, propertyInfo.PropertyType);
        }
        else
        {
            emitter.Emit(OpCodes.Castclass, propertyInfo.PropertyType);
        }
        emitter.Emit(OpCodes.Callvirt, actualSetter);
        emitter.Emit(OpCodes.Ret);

        return GeneralUtils.CreateDelegate<Action<object, object>>(il);
    }

        private static Action<object, object> BuildFieldSetter(Type t, FieldInfo fieldInfo)
        {
            DynamicMethod il = new DynamicMethod("set", typeof(void), new[] { typeof(object), typeof(object) }, true);

            ILGenerator emitter = il.GetILGenerator();

            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Castclass, t);
            emitter.Emit(OpCodes.Ldarg_1);
            if (fieldInfo.FieldType.IsValueType)
            {
                emitter.Emit(OpCodes.Unbox_Any, fieldInfo.FieldType);
            }
            else
            {
                emitter.Emit(OpCodes.Castclass, fieldInfo.FieldType);
            }
            emitter.Emit(OpCodes.Stfld, fieldInfo);
            emitter.Emit(OpCodes.Ret);

            return GeneralUtils.CreateDelegate<Action<object, object>>(il);
        }

        /// <summary>
        /// Builds the delegate used to convert the collection (<See cref="IList" />) into an IEnumerable.
        /// </summary>
        /// <param name="type">The type that is the "owner" of the property</param>
        /// <param name="memberPath">The fields and properties to traverse to get to the underlying member.</param>
        /// <returns>A delegate that returns an IEnumerable</returns>
        protected virtual Func<object, IEnumerable> BuildValuesGetter(Type type, params MemberInfo[] memberPath)
        {
            memberPath = memberPath.AssertParameterNotNull("memberPath");

            DynamicMethod cast = new DynamicMethod("adder", typeof(IEnumerable), new[] { typeof(object) }, true);
            ILGenerator il = cast.GetILGenerator();

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, type);

            // An empty path returns the cast owner object itself as the IEnumerable.
            foreach (MemberInfo m in memberPath)
            {
                // Each step in the path is applied to the result of the previous one; property
                // getters must be public because GetGetMethod() is called without the non-public
                // flag. A member that is neither a property nor a field throws.
                m.CaseType<MemberInfo, PropertyInfo>(a => il.Emit(OpCodes.Callvirt, a.GetGetMethod()))
                    .CaseType<FieldInfo>(a => il.Emit(OpCodes.Ldfld, a))
                    .DefaultThrow(ErrorMessages.MustBeFiledOrProperty);
            }
            il.Emit(OpCodes.Ret);

            return GeneralUtils.CreateDelegate<Func<object, IEnumerable>>(cast);
        }
        #endregion
    }
}
