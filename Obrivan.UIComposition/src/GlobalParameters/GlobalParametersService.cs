/*
 * Holds global parameter values in a string-keyed dictionary and answers typed lookups. When no
 * value has been set, it falls back to defaults read from GlobalParameterAttribute. Keys have the
 * form type name, dot, property name, built from a PropertyInfo or from a property expression such
 * as () => obj.Prop. The same form is parsed back to find the attribute. It can also list every
 * attributed property on types registered in the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.GlobalParameters
{
    public class GlobalParametersService
    {
        public GlobalParametersService(IUnityContainer container)
        {
            Container = container;
            ParameterValues = new Dictionary<string, Object>();
            DefaultParameterValues = new Dictionary<string, Object>();
        }

        #region Parameters
        protected Dictionary<String, Object> ParameterValues { get; private set; }

        public T GetParameter<T>(String key)
        {
            // A set value wins; only a missing key falls back to the attribute default. The cast
            // to T throws if the stored value is of another type.
            return (T) ParameterValues.GetValueOrCreate(key, _ => GetDefaultParameter<T>(key));
        }
        #endregion Parameters

        #region DefaultValues
        protected Dictionary<String, Object> DefaultParameterValues { get; private set; }

        public T GetDefaultParameter<T>(PropertyInfo pi)
        {
            return GetDefaultParameter<T>(GetParameterName(pi));
        }

        public T GetDefaultParameter<T>(String key)
        {
            return GetDefaultParameterInternal<T>(key);
        }

        protected T GetDefaultParameterInternal<T>(String key)
        {
            key = key.AssertParameterNotNull("key");

            Object value;
            // Cached defaults are returned without repeating the reflection below.
            if (DefaultParameterValues.TryGetValue(key, out value)) return (T) value;

            // The text after the last dot is the property name and everything before it is the
            // type name, so a key ending in ".Timeout" looks for a property Timeout. A key with no
            // dot yields default(T) and is not cached.
            var indexOfLastDot = key.LastIndexOf('.');
            if (indexOfLastDot == -1) return default(T);

            var typeName = key.Substring(0, indexOfLastDot);
            var paramName = key.Substring(indexOfLastDot + 1);
            var type = typeName.GetTypeFromSimpleAssemblyName();
            if (type == null) return default(T);

            // Looked up by name alone. A missing type or property returns default(T) without
            // caching, so the lookup is retried on the next call.
            var pi = type.GetProperty(paramName);
            if (pi == null) return default(T);

            value = pi.GetAttributeValue<Object, GlobalParameterAttribute>(a => a.DefaultValue, null, true);
            if (value == null)
            {
                value = default(T);
            }


            // Caches the result, including default(T) when the attribute gives no default.
            DefaultParameterValues[key] = value;

            return (T) value;
        }

        #endregion Default Values

        #region Set/Get parameter values
        public T GetParameter<T>(Expression<Func<T>> key)
        {
            return GetParameter<T>(GetParameterName(key));
        }

        public String GetParameterName<T>(Expression<Func<T>> key)
        {
            return GetParameterName(key.GetPropertyInfo());
        }

        public virtual String GetParameterName(PropertyInfo propertyInfo)
        {
            propertyInfo.AssertParameterNotNull("propertyInfo");

            return propertyInfo.ReflectedType.GetSimpleAssemblyQualifiedName() + "." + propertyInfo.Name;
        }

        public void SetParameter(String key, Object value)
        {
            key.AssertParameterNotNull("key");

            // Overwrites any earlier value. A stored null is then returned by GetParameter instead
            // of the attribute default.
            ParameterValues[key] = value;
        }
        #endregion Set/Get parameter values

        #region Properties
        public IEnumerable<PropertyInfo> ConfigurableProperties
        {
            get
            {
                // Needs QueryableContainerExtension configured on the container to know the
                // registered types. A type listed twice there yields its properties twice.
                return
                    from t in Container.Configure<QueryableContainerExtension>().RegisteredTypes
                    from pi in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic |
                                               BindingFlags.Instance)
                    where pi.IsDefined<GlobalParameterAttribute>(true)
                    select pi;
            }
        }

        public IUnityContainer Container { get; private set; }
        #endregion Properties
    }
}
