using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;

namespace Obrivan.UIComposition
{
    /// <summary>
    /// Places the panels of the current perspective into a container. The panels come from the
    /// UIDefinitionManager (the definitions of Context that support the current perspective);
    /// derived classes say how a panel's own container is created in the container, how a panel's
    /// view is put into it and taken out again, and how the panel's container is removed.
    /// </summary>
    public abstract class PanelContainerManager : IUIElementManager
    {
        private readonly List<PanelInformation> panels = new List<PanelInformation>();
        private Type currentPerspective;
        private int nextIdentifier;

        protected PanelContainerManager(UIDefinitionManager definitionManager, Type context)
        {
            DefinitionManager = definitionManager.AssertParameterNotNull("definitionManager");
            Context = context;
            PanelResourceManager = DefaultPanelResourceManager.Instance;
        }

        public UIDefinitionManager DefinitionManager { get; private set; }

        /// <summary>
        /// The context whose definitions this manager shows.
        /// </summary>
        public Type Context { get; private set; }

        /// <summary>
        /// The element the panels are placed in; null until AttachToContainer.
        /// </summary>
        public FrameworkElement Container { get; private set; }

        /// <summary>
        /// Told about perspective changes and about panels being created, attached and detached.
        /// </summary>
        public IPanelResourceManager PanelResourceManager { get; set; }

        /// <summary>
        /// The perspective whose panels are shown; null shows the panels that name no perspective.
        /// Setting it replaces the shown panels and raises PerspectiveChanged.
        /// </summary>
        public Type CurrentPerspective
        {
            get { return currentPerspective; }
            set
            {
                currentPerspective = value;
                if (Container != null)
                {
                    UpdatePanels();
                }
                PanelResourceManager.OnPerspectiveChanged(value);
                panels.Select(p => p.RuntimeInfo).OfType<IPerspectiveAwareRuntimeInfo>().ToList()
                    .ForEach(r => r.OnPerspectiveChanged(value));
                PerspectiveChanged.RaiseIfExits(this, new UIElementManagerEventArgs(this, null, value, Container));
            }
        }

        /// <summary>
        /// The definitions shown for the current perspective.
        /// </summary>
        public virtual IEnumerable<UIElementDefinition> PanelDefinitions
        {
            get { return DefinitionManager.GetDefinitionsByPerspective(Context, PerspectiveKey); }
        }

        /// <summary>
        /// One creation information per panel to show.
        /// </summary>
        public virtual IEnumerable<PanelCreationInformation> InitialUIElements
        {
            get { return PanelDefinitions.Select(d => CreatePanelCreationInformation(d, null)); }
        }

        /// <summary>
        /// The UI state of every shown panel for the current perspective (menus bind to it).
        /// </summary>
        public IEnumerable<IPanelUIInformation> UIPanelInformation
        {
            get
            {
                var key = PerspectiveKey;
                return panels.Select(p => GeneralUtils.GetValueOrDefault(p.UIInformation, key, null)).Where(u => u != null).ToList();
            }
        }

        /// <summary>
        /// Takes the container and shows the panels of the current perspective in it.
        /// </summary>
        public void AttachToContainer(FrameworkElement container)
        {
            Container = container.AssertParameterNotNull("container");
            ContainerAttached.RaiseIfExits(this, new UIElementManagerEventArgs(this, null, CurrentPerspective, container));
            UpdatePanels();
        }

        protected PanelCreationInformation CreatePanelCreationInformation(UIElementDefinition definition, Action<object> viewModelInitor)
        {
            return new PanelCreationInformation
            {
                ElementDefinition = definition.AssertParameterNotNull("definition"),
                ViewModelInitor = viewModelInitor
            };
        }

        protected abstract void CreatePanelContainer(PanelInformation info);

        protected abstract void AttachRtiToContainer(PanelInformation info);

        protected abstract void DetachRtiFromContainer(PanelInformation info);

        protected abstract void DestroyPanelContainer(PanelInformation info);

        private Type PerspectiveKey
        {
            get { return CurrentPerspective ?? typeof(IPerspective); }
        }

        /// <summary>
        /// Removes the panels whose definition is no longer to be shown, then creates the missing
        /// ones, in the order InitialUIElements gives them.
        /// </summary>
        private void UpdatePanels()
        {
            var creationInfos = InitialUIElements.ToList();
            var definitions = new HashSet<UIElementDefinition>(creationInfos.Select(c => c.ElementDefinition));

            foreach (var panel in panels.Where(p => !definitions.Contains(p.Definition)).ToList())
            {
                RemovePanel(panel);
            }

            foreach (var creationInfo in creationInfos.Where(c => panels.All(p => p.Definition != c.ElementDefinition)))
            {
                CreatePanel(creationInfo);
            }

            // Panels kept from the last perspective get their UI state for this one.
            panels.ForEach(p => GetUIInformation(p));
        }

        private void CreatePanel(PanelCreationInformation creationInfo)
        {
            var runtimeInfo = creationInfo.ElementDefinition.GetRuntimeInfo(this);
            runtimeInfo.Identifier = nextIdentifier++;
            var info = new PanelInformation { RuntimeInfo = runtimeInfo, CreationInformation = creationInfo };
            runtimeInfo.PanelInformation = info;
            if (creationInfo.ViewModelInitor != null)
            {
                creationInfo.ViewModelInitor(runtimeInfo.ViewModel);
            }
            panels.Add(info);
            PanelResourceManager.OnPanelInfoCreated(info);

            CreatePanelContainer(info);
            var uiInformation = GetUIInformation(info);
            if (uiInformation.IsActive)
            {
                Attach(info);
            }
            PanelContainerCreated.RaiseIfExits(this, new UIElementManagerEventArgs(this, info, CurrentPerspective, info.Container, runtimeInfo));
        }

        private void RemovePanel(PanelInformation info)
        {
            Detach(info);
            DestroyPanelContainer(info);
            panels.Remove(info);
            info.UIInformation.Values.ForEach(u => u.PropertyChanged -= OnUIInformationChanged);
            PanelRemoved.RaiseIfExits(this, new UIElementManagerEventArgs(this, info, CurrentPerspective, info.Container, info.RuntimeInfo));
        }

        private void Attach(PanelInformation info)
        {
            if (info.IsAttached) return;
            AttachRtiToContainer(info);
            info.IsAttached = true;
            PanelResourceManager.OnViewAttached(info);
        }

        private void Detach(PanelInformation info)
        {
            if (!info.IsAttached) return;
            DetachRtiFromContainer(info);
            info.IsAttached = false;
            PanelResourceManager.OnViewDetached(info);
        }

        /// <summary>
        /// A panel's UI state for the current perspective, created (active and enabled) the first
        /// time the panel is shown in it.
        /// </summary>
        private IPanelUIInformation GetUIInformation(PanelInformation info)
        {
            var key = PerspectiveKey;
            IPanelUIInformation uiInformation;
            if (!info.UIInformation.TryGetValue(key, out uiInformation))
            {
                uiInformation = new DefaultPanelUIInformation
                {
                    PanelInformation = info,
                    Perspective = key,
                    Identifier = info.Identifier,
                    Name = info.Definition.IViewModel == null ? info.Definition.UniqueName : info.Definition.IViewModel.Name,
                    IsEnabled = true,
                    IsActive = true
                };
                uiInformation.PropertyChanged += OnUIInformationChanged;
                info.UIInformation.Add(key, uiInformation);
            }
            return uiInformation;
        }

        /// <summary>
        /// Activating a panel (e.g. from its menu option) attaches its view; deactivating it
        /// detaches the view.
        /// </summary>
        private void OnUIInformationChanged(object sender, PropertyChangedEventArgs e)
        {
            var uiInformation = (IPanelUIInformation)sender;
            if (e.PropertyName != ReflectionUtils.GetPropertyName((IPanelUIInformation p) => p.IsActive)
                || uiInformation.Perspective != PerspectiveKey)
                return;
            var info = (PanelInformation)uiInformation.PanelInformation;
            if (uiInformation.IsActive)
                Attach(info);
            else
                Detach(info);
        }

        public event EventHandler<UIElementManagerEventArgs> ContainerAttached;

        public event EventHandler<UIElementManagerEventArgs> PanelContainerCreated;

        public event EventHandler<UIElementManagerEventArgs> PerspectiveChanged;

        public event EventHandler<UIElementManagerEventArgs> PanelRemoved;
    }
}
