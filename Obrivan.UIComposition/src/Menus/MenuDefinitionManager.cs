using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.UIComposition.Common;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.Menus
{
    /// <summary>
    /// Manages a collection of <see cref="MenuDefinition"/> instances per context.
    /// </summary>
    public class MenuDefinitionManager : IObservableDefinitionService
    {
        EventHandler<RegistrationEventArgs> registering;
        EventHandler<RegistrationEventArgs> registered;
        EventHandler<RegistrationEventArgs> unregistering;
        EventHandler<RegistrationEventArgs> unregistered ;
        private IUnityContainer unityContainer;
        Dictionary<Type, ContextInformation> contextDefinitions;

        /// <summary>
        /// Gets or sets the <see cref="IUnityContainer"/> used to do dependency injection in our system.
        /// </summary>
        public IUnityContainer Container
        {
            get { return unityContainer; }
            protected set { unityContainer = value; }
        }

        private MetadataCollection metadata = new MetadataCollection();

        /// <summary>
        /// Creates a new instance for a given unity <see cref="IUnityContainer"/>.
        /// </summary>
        /// <param name="unityContainer">The container is used to construct this object.</param>
        public MenuDefinitionManager(IUnityContainer unityContainer)
        {
            Container = unityContainer;
            ContextDefinitions = new Dictionary<Type, ContextInformation>();
        }

        /// <summary>
        /// Gets the collection of all <see cref="ContextInformation"/>  instances created.
        /// </summary>
        protected Dictionary<Type, ContextInformation> ContextDefinitions
        {
            get { return contextDefinitions; }
            private set { contextDefinitions = value; }
        }

        /// <summary>
        /// If an existing <see cref="ContextInformation"/> exists for the specified context it is returned.  Otherwise a new instance
        /// of <see cref="ContextInformation"/> is created and it is added to the collection of objects in <see cref="ContextDefinitions"/>
        /// </summary>
        /// <param name="context">The context that whose collection of definitions it manages.</param>
        /// <returns>Returns a new instace or an existing instance of <see cref="ContextInformation"/>.</returns>
        private ContextInformation GetContextOrCreate(Type context)
        {
            // A null context is keyed under typeof(ContextInformation), so all context-less
            // definitions share one bucket.
            context = context ?? typeof(ContextInformation);
            ContextInformation retVal;
            // Lookups also create empty entries, so a query for an unknown context adds that
            // context to the dictionary.
            if (!ContextDefinitions.TryGetValue(context, out retVal))
            {
                ContextDefinitions.Add(context, retVal = new ContextInformation(this)
                                                  {
                                                      Container =  Container
                                                  });
            }
            return retVal;
        }

        /// <inheritdoc />
        public void UnregisterMenuDefinition(MenuDefinitionBase menuDefinition)
        {
            menuDefinition.AssertParameterNotNull("menuDefinition");
            GetContextOrCreate(menuDefinition.Context).UnregisterMenuDefinition(menuDefinition);
        }

        /// <inheritdoc />
        public void RegisterMenuDefinition(MenuDefinitionBase menuDefinition)
        {
            menuDefinition.AssertParameterNotNull("menuDefinition");
            GetContextOrCreate(menuDefinition.Context).RegisterMenuDefinition(menuDefinition);            
        }

        /// <inheritdoc />
        public event EventHandler<RegistrationEventArgs> DefinitionRegistering
        {
            add { registering = (EventHandler<RegistrationEventArgs>)Delegate.Combine(registering, value); }
            remove { registering = (EventHandler<RegistrationEventArgs>)Delegate.Remove(registering, value); }
        }

        /// <inheritdoc />
        public event EventHandler<RegistrationEventArgs> DefinitionRegistered
        {
            add { registered = (EventHandler<RegistrationEventArgs>)Delegate.Combine(registered, value); }
            remove { registered = (EventHandler<RegistrationEventArgs>)Delegate.Remove(registered, value); }
        }

        /// <inheritdoc />
        public event EventHandler<RegistrationEventArgs> DefinitionUnregistering
        {
            add { unregistering = (EventHandler<RegistrationEventArgs>)Delegate.Combine(unregistering, value); }
            remove { unregistering = (EventHandler<RegistrationEventArgs>)Delegate.Remove(unregistering, value); }
        }

        /// <inheritdoc />
        public event EventHandler<RegistrationEventArgs> DefinitionUnregistered
        {
            add { unregistered = (EventHandler<RegistrationEventArgs>)Delegate.Combine(unregistered, value); }
            remove { unregistered = (EventHandler<RegistrationEventArgs>)Delegate.Remove(unregistered, value); }
        }

        /// <inheritdoc />
        public IEnumerable<MenuDefinitionBase> GetMenuDefinitions(Type context, Type panelViewModel = null)
        {
            return GetContextOrCreate(context).GetMenuDefinitions(panelViewModel);
        }

        /// <inheritdoc />
        public MetadataCollection Metadata
        {
            get
            {
                return metadata;
            }
            set
            {
                metadata = value ?? new MetadataCollection();
            }
        }

        /// <inheritdoc />
        public MenuDefinitionBase GetMenuDefinition(Type context, string uniqueName)
        {
            return GetContextOrCreate(context).GetMenuDefinition(uniqueName);
        }

        /// <inheritdoc />
        public IEnumerable<MenuDefinitionBase> AllDefinitions
        {
            get
            {
                return from a in ContextDefinitions.Values
                       from md in a.AllMenuDefinitions
                       select md;
            }
        }

        /// <summary>
        /// Holds all the definitions for a given context, this class is used whenever we are managing a multi-context system where
        /// each context has a set of unique definitions not shared with other contexts.
        /// </summary>
        protected class ContextInformation
        {
            private readonly Dictionary<Type, List<MenuDefinitionBase>> DefinitionsByPanel =
                new Dictionary<Type, List<MenuDefinitionBase>>();
            private readonly Dictionary<string, MenuDefinitionBase> UniqueNameLookup = new Dictionary<string, MenuDefinitionBase>();

            public ContextInformation(MenuDefinitionManager parent)
            {
                Parent = parent;
            }

            /// <summary>
            /// Gets or sets a ioc container used to resolve dependencies.
            /// </summary>
            public IUnityContainer Container { get; set; }

            /// <summary>
            /// Registers a menu definition for a specific panel
            /// </summary>
            /// <param name="menuDefinition">The definition to register</param>
            public void RegisterMenuDefinition(MenuDefinitionBase menuDefinition)
            {
                // Subscribers to the registering event can cancel, and then nothing is stored or
                // raised.
                if (!Parent.registering.RaiseCancelIfExits(Parent, new RegisteringEventArgs(menuDefinition)))
                {                    
                    GetMenuDefinitionConatiner(menuDefinition.PanelViewModel).Add(menuDefinition);
                    // Dictionary.Add throws on a duplicate unique name, but only after the
                    // definition has been added to the panel list, so the two collections would
                    // then disagree. A null unique name also throws.
                    UniqueNameLookup.Add(menuDefinition.UniqueName, menuDefinition);
                    // The definition is registered with the container only after it is stored, and
                    // the registered event comes last.
                    menuDefinition.RegisterDefinition(Container);
                    Parent.registered.RaiseIfExits(Parent, new RegisteredEventArgs(menuDefinition));
                }
            }

            /// <summary>
            /// Gets all the <see cref="MenuDefinition"/>s registers for the specified panel.
            /// </summary>
            /// <param name="panel">The <see cref="MenuDefinitionBase.PanelViewModel"/> (i.e. type of panel view model to accept menu items for) we are querying</param>
            /// <returns>Returns a list of menu definitions</returns>
            public IEnumerable<MenuDefinitionBase> GetMenuDefinitions(Type panel)
            {
                // The live list is returned, so callers see later registrations. An unknown panel
                // creates and returns an empty list.
                return GetMenuDefinitionConatiner(panel);
            }

            /// <summary>
            /// Gets a enumeration of all the menu definitions for all panels
            /// </summary>
            public IEnumerable<MenuDefinitionBase> AllMenuDefinitions
            {
                get
                {
                    return DefinitionsByPanel.Values.SelectMany(l => l, (l, md) => md);
                }
            }


            /// <summary>
            /// A helper function to get or create a list of <see cref="MenuDefinition"/> for a specific panel.  You are guaranteed this will not return null
            /// </summary>
            /// <param name="type">The panel viewmodel (<see cref="MenuDefinitionBase.PanelViewModel"/>) to use as a key.</param>
            /// <returns>If the type is null we use <see cref="ContextInformation"/> type.</returns>
            private List<MenuDefinitionBase> GetMenuDefinitionConatiner(Type type)
            {
                // A null panel uses the shared typeof(ContextInformation) key, the same fallback
                // used for contexts.
                type = type ?? typeof(ContextInformation);
                List<MenuDefinitionBase> retVal;
                if (!DefinitionsByPanel.TryGetValue(type, out retVal))
                { 
                    DefinitionsByPanel[type] = retVal = new List<MenuDefinitionBase>();
                }
                return retVal;
            }


            /// <summary>
            /// Removes a menu definition.
            /// </summary>
            /// <param name="menuDefinition">The menu difinition to remove.</param>
            public void UnregisterMenuDefinition(MenuDefinitionBase menuDefinition)
            {
                if (!Parent.unregistering.RaiseCancelIfExits(Parent , new UnregisteringEventArgs(menuDefinition)))
                {                                        
                    // Removing a definition that was never registered does nothing. Nothing undoes
                    // the container registration made on register.
                    GetMenuDefinitionConatiner(menuDefinition.PanelViewModel).Remove(menuDefinition);
                    UniqueNameLookup.Remove(menuDefinition.UniqueName);
                    Parent.unregistered.RaiseIfExits(Parent, new UnregisteredEventArgs(menuDefinition));
                }
                
            }

            /// <summary>
            /// Gets a menu definition by its name.
            /// </summary>
            /// <param name="uniqueName">The name</param>
            public MenuDefinitionBase GetMenuDefinition(string uniqueName)
            {
                MenuDefinitionBase retVal;
                // An unknown name returns null. A null name makes TryGetValue throw.
                UniqueNameLookup.TryGetValue(uniqueName, out retVal);
                return retVal;
            }

            /// <summary>
            /// Gets or sets the <see cref="MenuDefinitionManager"/> that owns this definition.
            /// </summary>
            public MenuDefinitionManager Parent { get; set; }
        }
    }
}
