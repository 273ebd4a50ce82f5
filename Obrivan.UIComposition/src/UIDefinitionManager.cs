/*
 * Keeps a registry of UI element definitions, grouped into one bucket per context type, together
 * with their perspectives, metadata, subpanels and per-element extenders, plus a separate list of
 * global extenders. Each public call that takes a context finds its bucket through
 * GetContextOrCreate, which makes the bucket on first use, so an unknown context gives an empty
 * bucket rather than an error. Registering or unregistering an element raises a cancellable event
 * before the change and another event after it, and clears that bucket's cached perspective map,
 * which GetElementsByPerspective rebuilds on its next call. Global extender instances are created
 * on the first GetGlobalUIExtenders call and then cached per requested type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Unity;

using Obrivan.Data;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;

namespace Obrivan.UIComposition
{
	public class UIDefinitionManager : Common.IObservableDefinitionService
	{
		#region Public Methods and Fields

		/// <summary>
		/// The container is kept here and copied into each context bucket when the bucket is
		/// created, so elements register into this same container.
		/// </summary>
		public UIDefinitionManager(IUnityContainer container)
		{
			Container = container;

			ContextDefinitions = new Dictionary<Type, ContextInformation>();
			GlobalExtenderDefinitions = new List<IExtenderDefinition>();
		}

		/// <summary>
		/// A null context puts the perspective into the shared default bucket used by every other
		/// call made with a null context.
		/// </summary>
		public void RegisterPerspective(Type perspective, Type context = null)
		{
			var info = this.GetContextOrCreate(context);
			info.RegisterPerspective(perspective);
		}

		public void RegisterUIElement(UIElementDefinition uiElementDefinition)
		{
			uiElementDefinition = uiElementDefinition.AssertParameterNotNull("uiElementDefinition");
			// The element is filed under its own ContainerContext, and later lookups must pass
			// that same context type to find it.
			var info = this.GetContextOrCreate(uiElementDefinition.ContainerContext);
			info.RegisterUIElement(uiElementDefinition);
		}

		public void RegisterSubpanel(SubpanelDefinition subpanelDefinition)
		{
			subpanelDefinition = subpanelDefinition.AssertParameterNotNull("subpanelDefinition");
			var info = this.GetContextOrCreate(subpanelDefinition.ContainerContext);
			info.RegisterSubpanel(subpanelDefinition);
		}

		/// <summary>
		/// The element is found by exact view-model interface match, so this throws
		/// PanelConfigurationException if no element with that interface has been registered in the
		/// context yet.
		/// </summary>
		public void AddMetadata(Type context, Type viewModelInterface, IDefinitionMetadata metadata)
		{
			var info = this.GetContextOrCreate(context);
			info.AddMetadata(viewModelInterface, metadata);
		}

		/// <summary>
		/// Same lookup as the single-item overload, but the whole collection is merged into the
		/// element's existing metadata.
		/// </summary>
		public void AddMetadata(Type context, Type viewModelInterface, MetadataCollection metadataCollection)
		{
			var info = this.GetContextOrCreate(context);
			info.AddMetadata(viewModelInterface, metadataCollection);
		}

		/// <summary>
		/// Returns the element's own Metadata collection, so later AddMetadata calls show up in it;
		/// it throws if the element is missing.
		/// </summary>
		public IEnumerable<IDefinitionMetadata> GetMetadata(Type context, Type viewModelInterface)
		{
			var info = this.GetContextOrCreate(context);
			return info.GetMetadata(viewModelInterface);
		}

		/// <summary>
		/// With throwException false, a name that is not registered returns null instead of
		/// throwing.
		/// </summary>
		public UIElementDefinition GetElementDefinition(Type context, string uniqueName, bool throwException = true)
		{
			var info = this.GetContextOrCreate(context);
			return info.GetElementDefinition(uniqueName, throwException);
		}

		/// <summary>
		/// Returns the bucket's own list, so elements registered later are visible through it;
		/// asking for an unknown context also creates an empty bucket.
		/// </summary>
		public IEnumerable<UIElementDefinition> GetDefinitionsByContext(Type context)
		{
			var info = this.GetContextOrCreate(context);
			return info.Elements;
		}

		public IEnumerable<UIElementDefinition> AllDefinitions
		{
			get
			{
				// The query is deferred, so it reflects the buckets as they are when it is
				// enumerated, not when the property is read.
				return ContextDefinitions.Values.SelectMany(a => a.Elements);
			}
		}

		public IEnumerable<Type> GetContextPerspectives(Type context)
		{
			var info = this.GetContextOrCreate(context);
			return info.Perspectives;
		}

		/// <summary>
		/// Matching is by assignability, so an element that supports a base perspective type is
		/// also returned for derived perspectives.
		/// </summary>
		public IEnumerable<UIElementDefinition> GetDefinitionsByPerspective(Type context, Type perspective)
		{
			var info = this.GetContextOrCreate(context);
			return info.GetElementsByPerspective(perspective);
		}

		public UIElementDefinition GetElementDefinition(Type context, Type viewModelInterfaceType, bool throwException = true)
		{
			var info = this.GetContextOrCreate(context);
			return info.GetElementDefinition(viewModelInterfaceType, throwException);
		}

		public void RegisterGlobalExtender(IExtenderDefinition extender)
		{
			extender = extender.AssertParameterNotNull("extender");
			GlobalExtenderDefinitions.Add(extender);
			// The extender's container registration happens at once, whether or not any extender
			// instances have been created yet.
			extender.RegisterExtender(Container);
			// Once the extenders have been created, a late one joins them and the per-type lists
			// are built again.
			if (AllExtenders != null)
			{
				AllExtenders.Add(Tuple.Create(extender, extender.CreateExtender()));
				ExtendersByType.Clear();
			}
		}
		/// <summary>
		///     Gets the global extenders.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public IEnumerable<T> GetGlobalUIExtenders<T>() where T : IUIExtender
		{
			// The first call creates one instance per global definition, in registration order.
			// After that, the instances are filtered by IsExtenderSupported once per T and cached.
			// For example, if definition A supports IFoo and B does not, the first
			// GetGlobalUIExtenders<IFoo>() stores a one-item list holding A's instance under
			// typeof(IFoo).
			IEnumerable extendersBoxed;
			if (AllExtenders == null)
			{
				AllExtenders = GlobalExtenderDefinitions.Select(s => Tuple.Create(s, s.CreateExtender())).ToList();
				ExtendersByType = new Dictionary<Type, IEnumerable>();
			}
			if (!this.ExtendersByType.TryGetValue(typeof(T), out extendersBoxed))
			{
				// Cast<T> throws InvalidCastException if a definition claims support for T but its
				// created instance is not a T.
				var extendersOfType = AllExtenders.Where(o => o.Item1.IsExtenderSupported(typeof(T))).Select(o => o.Item2).Cast<T>().ToList();
				extendersBoxed = extendersOfType;
				this.ExtendersByType[typeof(T)] = extendersBoxed;
			}

			// The cast holds because the value stored under typeof(T) is always a List<T> built
			// for that same T; callers get the shared cached list.
			return (IEnumerable<T>)extendersBoxed;
		}

		/// <summary>
		/// The extender is attached to the element whose view-model interface equals
		/// extenderDefinition.ViewModel in its context, and this throws if there is none.
		/// </summary>
		public void RegisterExtender(IExtenderDefinition extenderDefinition)
		{
			extenderDefinition = extenderDefinition.AssertParameterNotNull("extenderDefinition");
			var info = this.GetContextOrCreate(extenderDefinition.Context);
			info.RegisterExtender(extenderDefinition);
		}

		public void UnregisterUIElement(UIElementDefinition uiElementDefinition)
		{
			uiElementDefinition = uiElementDefinition.AssertParameterNotNull("uiElementDefinition");
			var info = this.GetContextOrCreate(uiElementDefinition.ContainerContext);
			info.UnregisterUIElement(uiElementDefinition);
		}

		#endregion

		#region Properties and Indexers

		/// <summary>
		/// The key is the context type, with null mapped to typeof(ContextInformation) by
		/// GetContextOrCreate.
		/// </summary>
		protected Dictionary<Type, ContextInformation> ContextDefinitions { get; private set; }

		/// <summary>
		///     Gets or sets the container.
		/// </summary>
		/// <value>The container.</value>
		public IUnityContainer Container { get; protected set; }

		#endregion

		private ContextInformation GetContextOrCreate(Type context)
		{
			// Substituting a fixed type lets null act as a default context key, since a Dictionary
			// key cannot be null; the bucket's Context property then holds this type, not null.
			context = context ?? typeof(ContextInformation);
			ContextInformation info;
			if (!ContextDefinitions.TryGetValue(context, out info))
			{
				ContextDefinitions.Add(
					context,
					info = new ContextInformation(this) { Container = this.Container, Context = context });
			}
			return info;
		}
        /// <summary>
        /// Holds one context's elements as an ordered list and as a unique-name map, plus its set
        /// of perspectives and a lazily built map from each perspective to its matching elements.
        /// </summary>
        protected class ContextInformation
        {
            #region Public Methods and Fields

            public ContextInformation(UIDefinitionManager definitionManager)
            {
                Parent = definitionManager;

                Elements = new List<UIElementDefinition>();
                UniqueNameLookup = new Dictionary<string, UIElementDefinition>();
                Perspectives = new HashSet<Type>();
            }

            public void RegisterUIElement(UIElementDefinition uiElementDefinition)
            {
                // If a handler cancels, the method returns before any state changes and no
                // Registered event is raised.
                if (EventInvokers.RaiseCancelIfExits(
                    Parent.DefinitionRegistering,
                    Parent,
                    new RegisteringEventArgs(uiElementDefinition)))
                {
                    return;
                }

                InvalidateCachedPerspectiveInformation();
                Elements.Add(uiElementDefinition);
                // Dictionary.Add throws ArgumentException for a unique name already present in
                // this context, and ArgumentNullException for a null name.
                UniqueNameLookup.Add(uiElementDefinition.UniqueName, uiElementDefinition);

                // Null SupportedPerspectives means the base IPerspective, which
                // RebuildPerspectiveInfo then matches against every perspective type assignable to
                // IPerspective.
                var supportedPerspectives = uiElementDefinition.SupportedPerspectives ?? new[] { typeof(IPerspective) };
                foreach (var perspective in supportedPerspectives)
                {
                    Perspectives.Add(perspective);
                }

                // The container registration comes after the bookkeeping and before the Registered
                // event, so handlers see the element fully registered.
                uiElementDefinition.Register(Container);

                EventInvokers.RaiseIfExits(Parent.DefinitionRegistered, Parent, new RegisteredEventArgs(uiElementDefinition));
            }

            /// <summary>
            /// Setting the map to null is the signal GetElementsByPerspective uses to rebuild it.
            /// </summary>
            private void InvalidateCachedPerspectiveInformation()
            {
                PerspectiveElements = null;
            }

            public void RegisterPerspective(Type perspective)
            {
                InvalidateCachedPerspectiveInformation();
                Perspectives.Add(perspective);
            }

            public void RegisterSubpanel(SubpanelDefinition subpanelDefinition)
            {
                InvalidateCachedPerspectiveInformation();
                // The subpanel is matched to its parent by exact IViewModel equality, so the
                // parent panel must be registered first in the same context.
                var element = Elements.FirstOrDefault(s => s.IViewModel == subpanelDefinition.IViewModel);
                if (element == null)
                {
                    throw new PanelConfigurationException(
                        "The panel is not defined! You must register the panel before you can register a subpanel");
                }
                element.IfIs<IComplexPanelDefinition>(a => a.RegisterSubpanel(subpanelDefinition));
            }
            #endregion

            private void RebuildPerspectiveInfo()
            {
                // Cross-joins perspectives with elements. For example, with perspectives
                // {IPerspective, P}, where P implements IPerspective, an element with null
                // SupportedPerspectives lands under both keys, and an element supporting only P
                // lands under P alone. Perspectives with no matching element get no key.
                PerspectiveElements = (from prsp in Perspectives 
                                      from panel in Elements 
                                      where (panel.SupportedPerspectives ?? new[] { typeof(IPerspective) }).Any(p => p.IsAssignableFrom(prsp)) 
                                      select new { prsp, panel }
                ).GroupBy(g => g.prsp, g => g.panel).ToDictionary(g => g.Key, g => g.ToList());
            }

            /// <summary>
            /// A perspective with no entry yields an empty sequence; otherwise the cached list
            /// itself is returned.
            /// </summary>
            public IEnumerable<UIElementDefinition> GetElementsByPerspective(Type perspective)
            {
                if (this.PerspectiveElements == null)
                {
                    this.RebuildPerspectiveInfo();
                }
                List<UIElementDefinition> result;
                this.PerspectiveElements.TryGetValue(perspective, out result);
                return (result ?? Enumerable.Empty<UIElementDefinition>());
            }

            #region Public Properties
            
            /// <summary>
            ///     Gets or sets the context.
            /// </summary>
            /// <value>The context.</value>
            public Type Context { get; set; }

            /// <summary>
            ///     Gets or sets the container.
            /// </summary>
            /// <value>The container.</value>
            public IUnityContainer Container { get; set; }

            /// <summary>
            /// Gets the perspective elements.
            /// </summary>
            /// <value>The perspective elements.</value>
            public Dictionary<Type, List<UIElementDefinition>> PerspectiveElements { get; private set; }

            /// <summary>
            ///     Gets the unique name lookup.
            /// </summary>
            /// <value>The unique name lookup.</value>
            public Dictionary<string, UIElementDefinition> UniqueNameLookup { get; private set; }

            /// <summary>
            ///     Gets the elements.
            /// </summary>
            /// <value>The elements.</value>
            public IList<UIElementDefinition> Elements { get; private set; }

            /// <summary>
            ///     Gets the perspectives.
            /// </summary>
            /// <value>The perspectives.</value>
            public HashSet<Type> Perspectives { get; private set; }

            /// <summary>
            ///     Gets or sets the parent.
            /// </summary>
            /// <value>The parent.</value>
            public UIDefinitionManager Parent { get; set; }

            #endregion

            #region Public Methods and Fields

            public UIElementDefinition GetElementDefinition(Type viewModelInterfaceType, bool throwException = true)
            {
                // Exact type equality is used and the first registered match wins, so an element
                // registered for a base or derived interface does not match.
                var elementDefinition = Elements.FirstOrDefault(p => p.IViewModel == viewModelInterfaceType);
                if (elementDefinition == null && throwException)
                {
                    throw new PanelConfigurationException("There is no panel registered for the view model type");
                }

                return elementDefinition;
            }

            public UIElementDefinition GetElementDefinition(string uniqueName, bool throwException = true)
            {
                // null is passed as the fallback value for a name that is not in the lookup.
                var uiElementDefinition = GeneralUtils.GetValueOrDefault(UniqueNameLookup, uniqueName, null);

                if (uiElementDefinition == null && throwException)
                {
                    throw new PanelConfigurationException("There is no panel registered for the specified unique name");
                }

                return uiElementDefinition;
            }

            public void AddMetadata(Type viewModelInterface, IDefinitionMetadata metadata)
            {
                var element = GetElementDefinition(viewModelInterface);
                element.Metadata.Add(metadata);
            }

            public void AddMetadata(Type viewModelInterface, MetadataCollection metadataCollection)
            {
                var element = GetElementDefinition(viewModelInterface);
                element.Metadata.Merge(metadataCollection);
            }

            public IEnumerable<IDefinitionMetadata> GetMetadata(Type viewModelInterface)
            {
                var element = GetElementDefinition(viewModelInterface);
                return element.Metadata;
            }

            internal void RegisterExtender(IExtenderDefinition extenderDefinition)
            {
                // The element is found by the extender's ViewModel, and the lookup throws if no
                // element in this context has that interface.
                var element = GetElementDefinition(extenderDefinition.ViewModel);
                element.RegisterExtender(extenderDefinition);
            }

            internal void UnregisterUIElement(UIElementDefinition uiElementDefinition)
            {
                // A cancelled unregistration leaves the lists, the cache and the container
                // registration untouched.
                if (EventInvokers.RaiseCancelIfExits(
                    Parent.DefinitionUnregistering,
                    Parent,
                    new UnregisteringEventArgs(uiElementDefinition)))
                {
                    return;
                }

                InvalidateCachedPerspectiveInformation();
                // List.Remove and Dictionary.Remove just return false for items that are not
                // present, so removal of an unknown element does not throw here.
                Elements.Remove(uiElementDefinition);
                UniqueNameLookup.Remove(uiElementDefinition.UniqueName);
                uiElementDefinition.Unregister();

                EventInvokers.RaiseIfExits(
                    Parent.DefinitionUnregistered,
                    Parent,
                    new UnregisteredEventArgs(uiElementDefinition));
            }
            #endregion
        }

		#region Observable Definition Service Members

		/// <summary>
		/// Each of these events is raised with the manager as sender. The two ending in "ing" can
		/// stop the change when RaiseCancelIfExits reports cancellation.
		/// </summary>
		public event EventHandler<RegistrationEventArgs> DefinitionRegistering;

		public event EventHandler<RegistrationEventArgs> DefinitionRegistered;

		public event EventHandler<RegistrationEventArgs> DefinitionUnregistering;

		public event EventHandler<RegistrationEventArgs> DefinitionUnregistered;

		/// <summary>
		/// These definitions are kept for the lazy instance creation in GetGlobalUIExtenders.
		/// </summary>
		private List<IExtenderDefinition> GlobalExtenderDefinitions { get; set; }

		/// <summary>
		/// Pairs each global definition with its created instance; it is null until the first
		/// GetGlobalUIExtenders call.
		/// </summary>
		private List<Tuple<IExtenderDefinition, object>> AllExtenders { get; set; }

		/// <summary>
		/// A cache from the requested extender type to a boxed List&lt;T&gt;; it is cleared when a
		/// global extender is added after the instances exist.
		/// </summary>
		private Dictionary<Type, IEnumerable> ExtendersByType { get; set; }

		#endregion
	}
}
