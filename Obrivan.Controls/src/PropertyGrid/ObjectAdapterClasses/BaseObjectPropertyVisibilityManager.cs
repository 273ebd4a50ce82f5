/*
 * Resolves whether a property-grid item is visible and whether it is read-only. It asks
 * subclass-supplied lookups first on the type itself, then on each of its interfaces, then on each
 * base class below Object. Outcomes are stored through matching subclass cache callbacks. When
 * nothing is found, visibility defaults to true and read-only to false, and that default is cached
 * for the type.
 */
using System;
using Obrivan.Utils;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public abstract class BaseObjectPropertyVisibilityManager : IObjectPropertyVisibilityManager
    {
        /// <summary>
        /// Shared shape of TryGetVisibility and TryGetReadOnly, so one resolution routine serves
        /// both flags.
        /// </summary>
        protected delegate bool TryGet(Type type, string propertyName, out bool value);

        protected abstract bool TryGetVisibility(Type ownerType, string propertyName, out bool value);
        protected abstract void CacheVisibilityLookupResult(Type ownerType, string propertyName, bool value);
        protected abstract bool TryGetReadOnly(Type ownerType, string propertyName, out bool value);
        protected abstract void CacheReadOnlyLookupResult(Type ownerType, string propertyName, bool value);

        protected bool GetAttributeValue(ObjectItemAdapterBase adapter, TryGet tryGet,
                                         Action<Type, string, bool> cacheHandler, bool defaultValue)
        {
            ObjectExtensions.AssertParameterNotNull(adapter, "adapter");
            
            // Property adapters are looked up by PropertyName, any other adapter by its Name; a
            // null or empty name returns the default without any lookup.
            var propName = adapter.IfIs<ObjectPropertyAdapter, string>(a => a.PropertyName, adapter.Name);
            if (String.IsNullOrEmpty(propName)) return defaultValue;
            
            Type type = adapter.ObjectAdapter.CommonType;
            return GetAttributeValue(type, propName, tryGet, cacheHandler, defaultValue);
        }

        protected bool GetAttributeValue(Type type, string adapterName, TryGet tryGet, Action<Type, string, bool> cacheHandler, bool defaultValue)
        {
            ObjectExtensions.AssertParameterNotNull(tryGet, "tryGet");
            ObjectExtensions.AssertParameterNotNull(cacheHandler, "cacheHandler");

            // A null type returns the default without caching anything.
            if (type != null)
            {
                Type t;
                bool result;

                if (tryGet(type, adapterName, out result))
                {
                    return result;
                }

                // Interfaces are tried in the order GetInterfaces returns them and the first hit
                // wins; that result is cached under the interface, not the queried type.
                Type[] ifaces = type.GetInterfaces();
                foreach (Type iface in ifaces)
                {
                    if (tryGet(iface, adapterName, out result))
                    {
                        cacheHandler(iface, adapterName, result);
                        return result;
                    }
                }
                
                // A base-class hit is cached under the originally queried type.
                for (t = type.BaseType; t != typeof(Object) && t != null; t = t.BaseType)
                {
                    if (tryGet(t, adapterName, out result))
                    {
                        cacheHandler(type, adapterName, result);
                        return result;
                    }
                }

                // A complete miss caches the default under the queried type.
                cacheHandler(type, adapterName, defaultValue);
            }

            return defaultValue;
        }

        #region IObjectPropertyVisibilityManager Members


        public virtual bool GetVisibility(ObjectItemAdapterBase adapter)
        {
            return GetAttributeValue(adapter, TryGetVisibility, CacheVisibilityLookupResult, true);
        }

        public bool GetIsReadOnly(ObjectItemAdapterBase adapter)
        {
            return GetAttributeValue(adapter, TryGetReadOnly, CacheReadOnlyLookupResult, false);
        }

        public string GetPropertyName(Type type, string property)
        {
            ObjectExtensions.AssertParameterNotNull(type, "type");

            // Drops the generic arity suffix, so a type named "List`1" with property "Count" gives
            // "List.Count"; non-generic names pass through unchanged.
            String s = type.Name;
            int g = s.IndexOf("`", StringComparison.Ordinal);
            if (g != -1)
            {
                s = s.Substring(0, g);
            }
            return s + "." + property;
        }

        public bool GetVisibility(Type type, string propertyName)
        {
            return GetAttributeValue(type, propertyName, TryGetVisibility, CacheVisibilityLookupResult, true);
        }

        public bool GetIsReadOnly(Type type, string propertyName)
        {
            return GetAttributeValue(type, propertyName, TryGetReadOnly, CacheReadOnlyLookupResult, false);
        }

        #endregion
    }
}
