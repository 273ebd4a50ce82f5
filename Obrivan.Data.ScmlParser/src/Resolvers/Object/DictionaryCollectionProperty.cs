/*
 * Exposes a dictionary-typed member as a collection property of the parser's object model, so a
 * Dictionary<TKey, TValue> is read and written as a sequence of Entry items. Incoming children
 * resolve through CustomChildTypeResolver, which maps the tag name "Entry" to the resolved Entry
 * type. AddObject and AddAll unpack each entry into the dictionary, and EnsureDictionary creates
 * that dictionary first when the member holds none. GetValues goes the other way and wraps each
 * key-value pair in a new Entry. Inserting or removing by index is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;
using Obrivan.Data.Resources;

namespace Obrivan.Data.ScmlParser.Resolvers.Object
{
    /// <summary>
    /// Mutable key-value holder that stands for one dictionary item while parsing and serializing.
    /// </summary>
    public class Entry<TKey, TValue>
    {
        private TKey key;
        public TKey Key {
            get { return key; }
            set { key = value; }
        }

        private TValue value;
        public TValue Value {
            get { return this.value; }
            set { this.value = value; }
        }
    }
    
    class DictionaryCollectionProperty<TKey, TValue> : ObjectProperty, IObjectCollectionProperty
    {
        private readonly CustomChildTypeResolver typeResolver;

        public DictionaryCollectionProperty(ITypeResolver baseResolver)
        {
            // The element type comes from the base resolver, so the property accepts the same
            // Entry instantiation that CustomChildTypeResolver returns for "Entry" tags.
            ElementType = baseResolver.ResolveType(typeof(Entry<TKey, TValue>));
            typeResolver = new CustomChildTypeResolver(baseResolver);
        }

        public TypeResolverResult IsElementTypeCompatible(IObjectType type)
        {
            return ElementType.IsCompatible(type);
        }

        public TypeResolverResult CanAddObject(object target, object item)
        {
            var value = GetValue(target);
            // A member that already holds some other object is rejected here. A null value passes,
            // since EnsureDictionary creates the dictionary on the first add.
            if (value != null && !(value is Dictionary<TKey, TValue>))
                return new TypeResolverResult(ObjectResolverErrors.CannotAddItemsToDictionary);
            if (!(item is Entry<TKey, TValue>))
                return new TypeResolverResult(ObjectResolverErrors.IncompatibleContentType);
            return TypeResolverResult.NoError;
        }

        public bool HasDefaultCollection()
        {
            return true;
        }

        public void AddObject(object target, object item)
        {
            // Items other than Entry<TKey, TValue> are silently ignored. Dictionary.Add throws on
            // a key already present or on a null key, so a duplicate entry fails rather than
            // overwriting the earlier one.
            var dic = EnsureDictionary(target);
            var entry = item as Entry<TKey, TValue>;
            if (entry != null)
                dic.Add(entry.Key, entry.Value);
        }

        public void InsertObject(object target, int index, object item)
        {
            throw new NotSupportedException();
        }

        public void RemoveObject(object target, int index)
        {
            throw new NotSupportedException();
        }

        protected Dictionary<TKey, TValue> EnsureDictionary(object destObject)
        {
            // If the member holds something other than this dictionary type, the cast gives null
            // and a fresh dictionary replaces it through SetValue.
            var dic = GetValue(destObject) as Dictionary<TKey, TValue>;
            if (dic == null)
            {
                dic = new Dictionary<TKey, TValue>();
                SetValue(destObject, dic);
            }
            return dic;
        }

        public object AddAll(object target, IEnumerable<object> values)
        {
            var dic = EnsureDictionary(target);
            // Clearing first makes AddAll replace the contents instead of merging. The Cast throws
            // if any value isn't an Entry, and a duplicate key throws from Add.
            dic.Clear();

            values
                .Cast<Entry<TKey, TValue>>()
                .ForEach(e => dic.Add(e.Key, e.Value));

            return dic;
        }

        public IEnumerable<object> GetValues(object source)
        {
            var dictionary = GetValue(source) as Dictionary<TKey, TValue>;
            if (dictionary == null)
                return Enumerable.Empty<Entry<TKey, TValue>>();
            // The Select is lazy and builds new Entry objects on each enumeration, so changing an
            // entry's Key or Value never writes back to the dictionary.
            return dictionary.Select(kv => new Entry<TKey, TValue> { Key = kv.Key, Value = kv.Value });
        }

        public ITypeResolver ChildTypeResolver
        {
            get { return typeResolver; }
        }

        private IObjectType elementType;
        public IObjectType ElementType
        {
            get { return elementType; }
            set { elementType = value; }
        }

        /// <summary>
        /// Wraps the base resolver and changes only how the "Entry" tag name resolves. Every other
        /// lookup passes straight through to baseResolver.
        /// </summary>
        public class CustomChildTypeResolver : ITypeResolver
        {
            public CustomChildTypeResolver(ITypeResolver baseResolver)
            {
                this.baseResolver = baseResolver;
            }

            private ITypeResolver resolver;
            public ITypeResolver baseResolver
            {
                get { return resolver; }
                set { resolver = value; }
            }

            public IObjectType ResolveTagName(string typeName)
            {
                if (typeName == "Entry")
                    return baseResolver.ResolveType(typeof(Entry<TKey, TValue>));
                return baseResolver.ResolveTagName(typeName);
            }

            public IObjectType ResolveType(Type type)
            {
                return baseResolver.ResolveType(type);
            }

            public string TypeToTagName(IObjectType type)
            {
                return baseResolver.TypeToTagName(type);
            }

            public IEnumerable<IObjectType> AllObjectTypes
            {
                get { return baseResolver.AllObjectTypes; }
            }

            public IEnumerable<IObjectType> CachedObjectTypes
            {
                get { return baseResolver.CachedObjectTypes; }
            }
        }
    }
}
