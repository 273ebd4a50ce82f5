/*
 * Keeps a process-wide registry of DepProperty objects, keyed by owner type and full name, and
 * gives out per-type metadata views for each property. RegisterProperty and
 * RegisterDynamicProperty both pass through RegisterPropertyImpl. It checks the default value,
 * returns the existing property for a repeated key, and otherwise appends the new property to
 * PropertyList, so GlobalIndex doubles as its list position. Lookups by type or name go through
 * three caches, which are cleared on each new registration. Metadata reads and writes go to a
 * private PropertyMetadata store, whose writes call NotifyMetadataChange and so run every callback
 * added through RegisterMetadataChangeCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;

using Obrivan.Utils;

namespace Obrivan.Dependency
{
    public static class DepPropertyExt
    {
        /// <summary>
        /// Lets callers ask for metadata without a null check. A null property yields the shared
        /// empty view, whose reads return empty sequences or the given default and whose writes are
        /// discarded.
        /// </summary>
        public static IPropertyMetadataByType GetMetadataForTypeOrEmpty(this DepProperty @this, Type type)
        {
            return @this == null ? EmptyMetadataInstance : @this.GetMetadataForType(type);
        }

        private class EmptyMetadata : IPropertyMetadataByType
        {
            public IEnumerable<object> GetMetadata(TypeIdInfo attributeId, bool inherit = true)
            {
                return Enumerable.Empty<object>();
            }

            public IEnumerable<TMetadata> GetMetadata<TMetadata>(bool inherit = true)
            {
                return Enumerable.Empty<TMetadata>();
            }

            public TResult GetMetadataValue<TMetadata, TResult>(Func<TMetadata, TResult> selector, TResult defaultValue = default(TResult), bool inherit = true)
            {
                return defaultValue;
            }

            public void SetMetadata<T>(T value)
            {
            }

            public void SetMetadata(TypeIdInfo attributeId, object value)
            {
            }
        }

        /// <summary>
        /// A single instance is shared because the empty view holds no state.
        /// </summary>
        private static readonly EmptyMetadata EmptyMetadataInstance = new EmptyMetadata();
    }


    [System.Diagnostics.DebuggerDisplay("{FullName}")]
    public sealed class DepProperty
    {
        /// <summary>
        /// These callbacks are global: each one runs for a metadata change on any property, in the
        /// order the callbacks were added.
        /// </summary>
        private static List<Action<DepProperty>> MetadataChangeCallbackList = new List<Action<DepProperty>>();
        
        /// <summary>
        /// The view for the owner type, built once in the constructor from the same store that
        /// GetMetadataForType reads.
        /// </summary>
        public readonly IPropertyMetadataByType DefaultTypeMetadata;
        private readonly PropertyMetadata metadata = new PropertyMetadata();
        /// <summary>
        /// Position of this property in PropertyList, so GetProperty(int) can index the list
        /// directly. NextGlobalIndex grows by one for each constructed property.
        /// </summary>
        public readonly int GlobalIndex;
        public readonly Type OwnerType;
        public readonly Type PropertyType;
        /// <summary>
        /// Holds a value of PropertyType, a DefaultValueFunc that GetDynamicDefaultValue evaluates
        /// per object, or null for reference types. Value types never keep null, because
        /// RegisterPropertyImpl substitutes a default instance.
        /// </summary>
        public readonly object DefaultValue;
        public readonly object ExtraInfo;
        public readonly string FullName;
        public readonly string Namespace;
        public readonly string Class;
        public readonly string Name;

        public static readonly object UnsetValue = new object();
        private static List<DepProperty> PropertyList = new List<DepProperty>();
        private static Dictionary<string, DepProperty> PropertyDictionary = new Dictionary<string, DepProperty>();
        /// <summary>
        /// Both type caches store null instead of an empty list when no property applies, so the
        /// miss is remembered. GetProperties and GetDynamicProperties turn that null into an empty
        /// sequence.
        /// </summary>
        private static Dictionary<Type, List<DepProperty>> TypeToPropertyListCache = new Dictionary<Type, List<DepProperty>>();
        private static Dictionary<Type, List<DepProperty>> TypeToDynamicPropertyListCache = new Dictionary<Type, List<DepProperty>>();
        /// <summary>
        /// Keys are built with the queried type, not the declaring type, so an inherited property
        /// gets one entry per type it was looked up on. Misses are stored as null entries.
        /// </summary>
        private static Dictionary<string, DepProperty> KeyToPropertyCache = new Dictionary<string, DepProperty>();
        private static int NextGlobalIndex;

        public static void RegisterMetadataChangeCallback(Action<DepProperty> callback)
        {
            MetadataChangeCallbackList.Add(callback);
        }

        /// <summary>
        /// Notifies its clients that the metadata has changed
        /// </summary>
        internal void NotifyMetadataChange()
        {
            // Runs the callbacks synchronously in registration order; an exception from one
            // callback stops the rest.
            MetadataChangeCallbackList.ForEach(o => o(this));
        }

        /// <summary>
        /// Method to register property metadata in a generic way
        /// </summary>
        public static TypeIdInfo RegisterMetadata<T>()
        {
            return Obrivan.Dependency.PropertyMetadata.RegisterMetadata<T>();
        }

        public IPropertyMetadataByType GetMetadataForType(TypeIdInfo typeIdInfo)
        {
            return metadata.GetMetadatForType(typeIdInfo);
        }

        /// <summary>
        /// Registers the type with TypeId first if it is not known yet, so any non-null Type is
        /// accepted.
        /// </summary>
        public IPropertyMetadataByType GetMetadataForType(Type type)
        {
            return metadata.GetMetadatForType(TypeId.GetTypeIdInfo(type));
        }

        public IPropertyMetadataByType GetMetadataForType<T>()
        {
            return metadata.GetMetadatForType<T>();
        }

        public bool IsDynamic
        {
            get;
            private set;
        }

        public bool UsesTemplate
        {
            get;
            private set;
        }

        /// <summary>
        /// Example: ("ns", "Cls", "P") gives "ns:Cls.P", (null, "Cls", "P") gives "Cls.P", and a
        /// null or empty namespace and class give "P" unchanged.
        /// </summary>
        public static string GetFullName(string nsName, string className, string propName)
        {
            var sb = new System.Text.StringBuilder();

            if (!string.IsNullOrEmpty(nsName))
            {
                sb.Append(nsName).Append(':');
            }

            if (!string.IsNullOrEmpty(className))
            {
                sb.Append(className).Append('.');
            }

            return sb.Length == 0 ? propName : sb.Append(propName).ToString();
        }

        /// <summary>
        /// Reverses GetFullName using the first ':' and the first '.' after it. Examples: "ns:Cls.P" gives
        /// (ns, Cls, P), "Cls.P" gives (null, Cls, P), and "ns:P" gives (ns, null, P). A leading
        /// ':' yields a null namespace.
        /// </summary>
        public static void SplitFullName(string propFullName, out string nsName, out string className, out string propName)
        {
            var colonIndex = propFullName.IndexOf(':');

            nsName = colonIndex > 0 ? propFullName.Substring(0, colonIndex) : null;

            // Searching from colonIndex + 1 keeps dots inside the namespace out of play. "a.b:C.P"
            // has its colon at 3 and finds the dot at 5, giving ("a.b", "C", "P"). With no colon,
            // the search starts at 0.
            var dotIndex = propFullName.IndexOf('.', colonIndex + 1);

            // This amounts to "a dot was found": a found dot always lies past colonIndex, and -1
            // is never greater than colonIndex.
            if (dotIndex > colonIndex)
            {
                className = propFullName.Substring(colonIndex + 1, dotIndex - (colonIndex + 1));
                propName = propFullName.Substring(dotIndex + 1);
            }
            else
            {

                className = null;
                // A name with neither colon nor dot is returned whole as the property name.
                propName = colonIndex == -1 ? propFullName : propFullName.Substring(colonIndex + 1);
            }
        }

        /// <summary>
        /// Each of these three helpers runs the full SplitFullName and keeps one part, so an absent
        /// part comes back as null.
        /// </summary>
        public static string GetNamespaceName(string propFullName)
        {
            string nsName, className, propName;

            SplitFullName(propFullName, out nsName, out className, out propName);

            return nsName;
        }

        public static string GetClassName(string propFullName)
        {
            string nsName, className, propName;

            SplitFullName(propFullName, out nsName, out className, out propName);

            return className;
        }

        public static string GetShortName(string propFullName)
        {
            string nsName, className, propName;

            SplitFullName(propFullName, out nsName, out className, out propName);

            return propName;
        }

        /// <summary>
        /// Private, so instances only come from RegisterPropertyImpl, which checks the default
        /// value and adds each instance to the registry.
        /// </summary>
        private DepProperty(Type ownerType, string propFullName, Type propertyType, object defaultValue, object extraInfo)
        {
            GlobalIndex = NextGlobalIndex++;
            OwnerType = ownerType;
            FullName = propFullName;
            PropertyType = propertyType;
            DefaultValue = defaultValue;
            ExtraInfo = extraInfo;
            // The metadata field initializer has already run at this point, so the store exists
            // before this view is requested.
            DefaultTypeMetadata = GetMetadataForType(ownerType);

            // Readonly fields can be filled through out arguments only inside a constructor.
            SplitFullName(propFullName, out Namespace, out Class, out Name);
        }

        public delegate object DefaultValueFunc(DepObject owner, DepProperty propName);

        public object GetDynamicDefaultValue(DepObject obj)
        {
            var func = DefaultValue as DefaultValueFunc;

            if (ReferenceEquals(func, null))
            {
                return DefaultValue;
            }

            var value = func(obj, this);

            // A function that returns null for a value-typed property is replaced by that type's
            // default (0 for int), so callers never receive null for value types.
            if (value == null && PropertyType.IsValueType)
            {
                value = Activator.CreateInstance(PropertyType);
            }

            return value;
        }

        private static string GetPropertyKey(string propName, Type ownerType)
        {
            // Example: owner type Foo.Bar with name "ns:Cls.P" gives "Foo.Bar/ns:Cls.P".
            return new System.Text.StringBuilder(ownerType.FullName).Append('/').Append(propName).ToString();
        }

        public static IEnumerable<DepProperty> GetProperties(Type ownerType)
        {
            List<DepProperty> properties;

            if (!TypeToPropertyListCache.TryGetValue(ownerType, out properties))
            {
                // IsAssignableFrom includes properties declared on ownerType, its base classes and
                // its interfaces. The list keeps registration order.
                properties = (from o in PropertyList where o != null && !o.IsDynamic && o.OwnerType.IsAssignableFrom(ownerType) select o).ToList();
                TypeToPropertyListCache[ownerType] = properties.Count > 0 ? properties : null;
            }

            return properties ?? Enumerable.Empty<DepProperty>();
        }

        public static IEnumerable<DepProperty> GetDynamicProperties(Type ownerType)
        {
            List<DepProperty> properties;

            if (!TypeToDynamicPropertyListCache.TryGetValue(ownerType, out properties))
            {
                // Same selection as GetProperties, but limited to properties registered through
                // RegisterDynamicProperty.
                properties = (from o in PropertyList where o != null && o.IsDynamic && o.OwnerType.IsAssignableFrom(ownerType) select o).ToList();
                TypeToDynamicPropertyListCache[ownerType] = properties.Count > 0 ? properties : null;
            }

            return properties ?? Enumerable.Empty<DepProperty>();
        }

        /// <summary>
        /// The name taken from the expression is matched against FullName. It only succeeds when
        /// the registered full name equals that bare member name.
        /// </summary>
        public static DepProperty GetProperty<T, TResult>(Expression<System.Func<T, TResult>> propName)
        {
            var name = ReflectionUtils.GetPropertyName<T, TResult>(propName);

            return GetProperty(typeof(T), name);
        }

        public static DepProperty GetProperty(Type ownerType, string propName)
        {
            var key = GetPropertyKey(propName, ownerType);
            DepProperty property;

            if (!KeyToPropertyCache.TryGetValue(key, out property))
            {
                // On a miss, every non-dynamic property of ownerType goes into the cache in one
                // pass, so later lookups of other names on that type are hits. When several share
                // a full name, the last one registered wins.
                foreach (var item in GetProperties(ownerType))
                {
                    var newKey = GetPropertyKey(item.FullName, ownerType);
                    KeyToPropertyCache[newKey] = item;

                    if (key == newKey)
                    {
                        property = item;
                    }
                }

                // Caching the null as well means an unknown name is scanned only once, until the
                // next registration clears the cache.
                if (property == null)
                {
                    KeyToPropertyCache[key] = property;
                }
            }

            return property;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside the registered range.
        /// </summary>
        public static DepProperty GetProperty(int globalIndex)
        {
            return PropertyList[globalIndex];
        }

        /// <summary>
        /// Dynamic properties are left out of GetProperties and GetProperty and are listed only by
        /// GetDynamicProperties.
        /// </summary>
        public static DepProperty RegisterDynamicProperty(Type ownerType, string propFullName, Type propType, object defaultValue, object extraInfo, bool usesTemplate, PropertyMetadataCollection metadata = null)
        {
            return RegisterPropertyImpl(ownerType, propFullName, propType, defaultValue, extraInfo, usesTemplate, true, metadata);
        }

        public static DepProperty RegisterProperty(Type ownerType, string propFullName, Type propType, object defaultValue, object extraInfo, bool usesTemplate, PropertyMetadataCollection metadata = null)
        {

            return RegisterPropertyImpl(ownerType, propFullName, propType, defaultValue, extraInfo, usesTemplate, false, metadata);
        }

        private static DepProperty RegisterPropertyImpl(Type ownerType, string propFullName, Type propType, object defaultValue, object extraInfo, bool usesTemplate, bool isDynamic, PropertyMetadataCollection metadata)
        {
            // Accepts null, a DefaultValueFunc, or an instance of propType or a subclass. Anything
            // else throws before the registry is touched.
            if (defaultValue != null && !(defaultValue is DefaultValueFunc) && !propType.IsInstanceOfType(defaultValue))
            {
                throw new ArgumentException("Wrong default value " + defaultValue + " for type " + propType.FullName);
            }

            var key = GetPropertyKey(propFullName, ownerType);

            // A repeated owner type and full name returns the first registration unchanged. The
            // new type, default, flags and metadata are ignored.
            if (PropertyDictionary.TryGetValue(key, out DepProperty prop) && prop != null)
            {
                return prop;
            }

            // Example: an int property registered with a null default gets 0.
            if (defaultValue == null && propType.IsValueType)
            {
                defaultValue = Activator.CreateInstance(propType);
            }

            prop = new DepProperty(ownerType, propFullName, propType, defaultValue, extraInfo);
            prop.IsDynamic = isDynamic;
            prop.UsesTemplate = usesTemplate;

            // Make sure the metadata can propagate notifications to the property when attributes change, add, or delete.
            if (metadata != null)
                metadata.RegisterTo(prop);

            // Links the store back to the property, so from now on SetMetadata raises
            // NotifyMetadataChange.
            prop.metadata.Property = prop;
            PropertyList.Add(prop);
            PropertyDictionary[key] = prop;

            // Only the list cache of the matching kind is cleared. KeyToPropertyCache is cleared
            // in both cases, which also drops remembered misses.
            if (isDynamic)
            {
                TypeToDynamicPropertyListCache.Clear();
            }
            else
            {
                TypeToPropertyListCache.Clear();
            }

            KeyToPropertyCache.Clear();
            return prop;
        }
    }

}
