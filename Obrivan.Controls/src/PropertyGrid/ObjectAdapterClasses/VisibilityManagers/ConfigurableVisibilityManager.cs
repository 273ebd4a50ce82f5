/*
 * Decides per-type and per-property visibility and read-only state for a property grid, and lists
 * the properties those settings could apply to. Callers register assembly and namespace pairs plus
 * type adapter factories. GetAllProperties scans those namespaces, filters the types, creates an
 * instance of each and walks the item adapter tree from the best-supporting type adapter to
 * collect property names with their owner types. The Register methods store explicit true or false
 * values keyed through GetPropertyName, which the base class reads via the TryGet overrides and
 * writes via the Cache overrides.
 */
namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows.Controls;
    using Obrivan.Metadata.ScmlParser;
    using Obrivan.Utils;
    using System.Reflection;

    public class ConfigurableVisibilityManager : BaseObjectPropertyVisibilityManager
    {
        /// <summary>
        /// TypeFilter builds one of these with IsValid set to true, raises ValidateType with it and
        /// takes its result from IsValid, so a handler can exclude a type by setting IsValid to
        /// false.
        /// </summary>
        public class ValidateTypeEventArgs : EventArgs
        {
            public bool IsValid { get; set; }
            public Type Type { get; set; }
        }

        public event EventHandler<ValidateTypeEventArgs> ValidateType;

        /// <summary>
        /// Only types whose Namespace equals the stored string exactly are scanned, so nested
        /// namespaces need their own registration.
        /// </summary>
        private readonly List<Tuple<Assembly, string>> RegisteredNamespaces = new List<Tuple<Assembly, string>>();

        /// <summary>
        /// Each factory is invoked once, when TypeAdapters is first read.
        /// </summary>
        private readonly List<Func<ITypeAdapter>> typeAdapters = new List<Func<ITypeAdapter>>();

        /// <summary>
        /// Stays null until TypeAdapters first builds it.
        /// </summary>
        private PropertyGridMode propertyGridMode;

        /// <summary>
        /// Only public, non-nested, non-abstract, non-interface types without ScmlIgnoreAttribute
        /// (inherited ones included) reach the ValidateType event.
        /// </summary>
        protected virtual bool TypeFilter(Type type)
        {
            type.AssertParameterNotNull("type");

            if (type.IsInterface
                || type.IsNested || type.IsDefined<ScmlIgnoreAttribute>(true)
                || !type.IsPublic || type.IsAbstract)
                return false;

            var e = new ValidateTypeEventArgs()
            {
                Type = type,
                IsValid = true,
            };

            return ValidateType.RaiseIfExits(this, e, x => x.IsValid);
        }


        public IEnumerable<VisibilityPropertyInfo> GetAllProperties()
        {
            // Forces the type's static constructor to run before it is instantiated; the runtime
            // runs it at most once per type.
            Func<Type, Type> initType = t =>
            {
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                return t;
            };

            // The query is deferred, so type scanning and filtering run only when the result is
            // enumerated, and again on every enumeration.
            var types
                = (from asm in RegisteredNamespaces // namespaces
                   from t in asm.Item1.GetTypes() // types
                   where t.Namespace == asm.Item2
                   where TypeFilter(t)
                   let initedType = initType(t)
                   select initedType);

            // Duplicates are dropped by type plus name, so a property reported under both the
            // scanned type and its declaring type appears once per owner type.
            return
                (from type in types
                 from propInfo in GetPropertiesByType(type)
                 select propInfo).Distinct(a => a.Type + "." + a.Name);
        }

        protected virtual IEnumerable<VisibilityPropertyInfo> GetPropertiesByType(Type type)
        {
            type.AssertParameterNotNull("type");

            // Any failure here, whether the type has no parameterless constructor or the
            // constructor throws, makes the type contribute no properties.
            object inst;
            try
            {
                inst = type.GetConstructor(new Type[] { })
                    .AssertNotNull("Type {0} must have a parameter-less constructor", type.FullName)
                    .Invoke(new object[] { });
            }
            catch
            {
                return Enumerable.Empty<VisibilityPropertyInfo>();
            }

            // The adapter with the highest non-zero support level wins, so levels 1 and 3 pick the
            // second; on a tie the earlier one is kept because ordering is stable. This lookup
            // sits outside any try block, so its assertion is not caught.
            var typeAdapter
                = (from ta in TypeAdapters
                   let supportLevel = ta.GetLevelOfSupport(type.ToEnumerable())
                   where supportLevel != 0
                   orderby supportLevel descending
                   select ta).FirstOrDefault()
                   .AssertNotNull("There is not type adapter that supports type {0}",
                                        type.FullName);

            var adpater = typeAdapter.GetAdapter(inst.ToEnumerable());

            var itemDesc = typeAdapter.GetObjectDescriptors(inst.ToEnumerable(), "A");
            var itemAdapter = itemDesc.GetItemAdapter(adpater);

            try
            {
                // ToArray forces the recursive walk inside the try so exceptions from the adapter
                // tree are swallowed here; the projection below stays deferred and runs outside
                // the try.
                var ops = GetPropertyDescriptors(itemAdapter).ToArray();
                return from propAdapter in ops
                       from ownerType in GetPropertyOwnerType(propAdapter, type)
                       select new VisibilityPropertyInfo()
                                  {
                                      Name = propAdapter.PropertyName,
                                      Type = ownerType
                                  };
            }
            catch // In case ToArray throw exception
            {
                return Enumerable.Empty<VisibilityPropertyInfo>();
            }
        }

        /// <summary>
        /// The scanned type always comes first; the descriptor's owner type follows only for
        /// ObjectPropertyDescriptor, reduced to its open generic form, so an owner of
        /// List&lt;int&gt; is reported as List&lt;&gt;.
        /// </summary>
        protected virtual IEnumerable<Type> GetPropertyOwnerType(ObjectPropertyAdapter adapter, Type reflectedType)
        {
            yield return reflectedType;

            var pdesc = adapter.Descriptor.IfIs((ObjectPropertyDescriptor a) => a.OwnerType, null);
            
            if (pdesc != null && pdesc.IsGenericType)
            {
                pdesc = pdesc.GetGenericTypeDefinition();
            }


            if (pdesc != null)
            {
                yield return pdesc;
            }
        }

        /// <summary>
        /// Depth-first walk in which property adapters are leaves, while list item, complex
        /// property and favourite category nodes are pruned with none of their contents reported;
        /// any other node recurses into its children, treating null children as empty.
        /// </summary>
        protected virtual IEnumerable<ObjectPropertyAdapter> GetPropertyDescriptors(IItemAdapter adpater)
        {
            if ((adpater as ObjectListItemAdapter) != null)
            {
                yield break;
            }

            var propAdapter = adpater as ObjectPropertyAdapter;
            if (propAdapter != null)
            {
                yield return propAdapter;

                yield break;
            }

            if ((adpater as ObjectComplexPropertyAdapterBase) != null)
            {
                yield break;
            }

            if (adpater is FavouriteCategoryWrapperAdapter)
            {
                yield break;
            }

            foreach (var child in adpater.Children.EmptyIfNull())
            {
                foreach (var pro in GetPropertyDescriptors(child))
                {
                    yield return pro;
                }
            }
        }

        public void RegisterNamespace(string namespaceName, Assembly asm)
        {
            RegisteredNamespaces.Add(Tuple.Create(asm, namespaceName));
        }

        /// <summary>
        /// Built on first read from the factories registered so far; factories registered later are
        /// never added to the existing PropertyGridMode.
        /// </summary>
        protected IEnumerable<ITypeAdapter> TypeAdapters
        {
            get
            {
                if (propertyGridMode == null)
                {
                    propertyGridMode = new PropertyGridMode();
                    this.typeAdapters.Select(ctor => ctor())
                        .ForEach(propertyGridMode.TypeAdapters.Add);
                }

                return propertyGridMode.TypeAdapters;
            }
        }

        public void RegisterTypeAdapter<T>()
            where T : ITypeAdapter, new()
        {
            typeAdapters.Add(() => new T());
        }

        private readonly Dictionary<string, bool> isVisibleData = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> isReadOnlyData = new Dictionary<string, bool>();

        /// <summary>
        /// A null value removes the entry, so the TryGet lookups stop finding it; otherwise the
        /// stored value is overwritten.
        /// </summary>
        private void SetAttibuteValue(Dictionary<string, bool> config, Type type, string propertyName, bool? value)
        {
            var name = GetPropertyName(type, propertyName);
            if (value == null)
            {
                config.Remove(name);
            }
            else
            {
                config[name] = value.Value;
            }
        }

        public void RegisterPropertyVisibility(Type type, string propertyName, bool? isVisible)
        {
            SetAttibuteValue(isVisibleData, type, propertyName, isVisible);
        }

        public void RegisterPropertyReadOnly(Type type, string propertyName, bool? isReadOnly)
        {
            SetAttibuteValue(isReadOnlyData, type, propertyName, isReadOnly);
        }

        /// <summary>
        /// A null property name forms the type-level key, which the TryGet methods check before the
        /// per-property key.
        /// </summary>
        public void RegisterTypeVisibility(Type type, bool? isVisible)
        {
            SetAttibuteValue(isVisibleData, type, null, isVisible);
        }

        public void RegisterTypeReadOnly(Type type, bool? isReadOnly)
        {
            SetAttibuteValue(isReadOnlyData, type, null, isReadOnly);
        }



        /// <summary>
        /// The type-level setting takes precedence: with the type registered as hidden and one of
        /// its properties registered as visible, looking up that property still returns false.
        /// </summary>
        protected override bool TryGetVisibility(Type ownerType, string propertyName, out bool value)
        {
            var typeKey = GetPropertyName(ownerType, null);
            if (isVisibleData.TryGetValue(typeKey, out value))
                return true;

            var propertyKey = GetPropertyName(ownerType, propertyName);
            return isVisibleData.TryGetValue(propertyKey, out value);
        }

        /// <summary>
        /// Cached results go into the same dictionary as explicit registrations, so afterwards they
        /// are indistinguishable and are cleared only by registering null for that key.
        /// </summary>
        protected override void CacheVisibilityLookupResult(Type ownerType, string propertyName, bool value)
        {
            string key = GetPropertyName(ownerType, propertyName);
            isVisibleData[key] = value;
        }

        /// <summary>
        /// Same precedence as visibility: a type-level read-only value overrides any per-property
        /// one.
        /// </summary>
        protected override bool TryGetReadOnly(Type ownerType, string propertyName, out bool value)
        {
            var typeKey = GetPropertyName(ownerType, null);
            if (isReadOnlyData.TryGetValue(typeKey, out value))
                return true;

            var propertyKey = GetPropertyName(ownerType, propertyName);
            return isReadOnlyData.TryGetValue(propertyKey, out value);
        }

        protected override void CacheReadOnlyLookupResult(Type ownerType, string propertyName, bool value)
        {
            string key = GetPropertyName(ownerType, propertyName);
            isReadOnlyData[key] = value;
        }
    }
}
