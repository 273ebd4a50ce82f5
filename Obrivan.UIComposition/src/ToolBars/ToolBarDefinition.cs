using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.ToolBars
{
    /// <summary>
    /// A toolbar identified by TToolBar. It belongs to no perspective itself (so no panel container
    /// shows it); the ToolBarManager shows it, with the elements of the current perspective.
    /// </summary>
    public class ToolBarDefinition<TToolBar> : UIElementDefinition, IToolBarDefinition
    {
        public ToolBarDefinition()
            : base(typeof(TToolBar), null, null, null)
        {
            SupportedPerspectives = new Type[0];
        }

        public Type ToolBar
        {
            get { return typeof(TToolBar); }
        }

        protected override UIElementRuntimeInfo CreateRuntimeInfo(IUIElementManager manager, object viewModel, object view)
        {
            return new ToolBarRuntimeInfo(UnityContainer, this, manager);
        }
    }

    /// <summary>
    /// The shown toolbar: its view is the WPF ToolBar the manager gives it, filled with the items
    /// of the toolbar's elements that support the current perspective, ordered by OrderIndex.
    /// </summary>
    public class ToolBarRuntimeInfo : UIElementRuntimeInfo, IToolBarRuntimeInfo, IPerspectiveAwareRuntimeInfo
    {
        private readonly List<UIElementRuntimeInfo> itemRuntimeInfos = new List<UIElementRuntimeInfo>();
        private ToolBar toolBar;
        private Type perspective;

        public ToolBarRuntimeInfo(IUnityContainer unityContainer, IToolBarDefinition definition, IUIElementManager manager)
            : base(unityContainer, (UIElementDefinition)definition, manager)
        {
            var panelManager = manager as PanelContainerManager;
            perspective = panelManager == null ? null : panelManager.CurrentPerspective;
        }

        public Type ToolBarType
        {
            get { return ((IToolBarDefinition)Definition).ToolBar; }
        }

        public void AttachToolBar(ToolBar toolBar)
        {
            this.toolBar = toolBar.AssertParameterNotNull("toolBar");
            ContainerManager.DefinitionManager.DefinitionRegistered += OnDefinitionsChanged;
            ContainerManager.DefinitionManager.DefinitionUnregistered += OnDefinitionsChanged;
            FillToolBar();
        }

        public void OnPerspectiveChanged(Type newPerspective)
        {
            perspective = newPerspective;
            FillToolBar();
        }

        protected override object CreateView(object reclaimedView)
        {
            return toolBar;
        }

        protected override object CreateViewModel(object reclaimedViewModel)
        {
            return null;
        }

        /// <summary>
        /// The toolbar keeps the data context it inherits; each item has its own.
        /// </summary>
        protected override void AttachViewToViewModel(object view, object viewModel)
        {
        }

        private void OnDefinitionsChanged(object sender, RegistrationEventArgs e)
        {
            var element = e.Owner as ToolBarElementDefinition;
            if (element != null && element.ToolBar == ToolBarType)
                FillToolBar();
        }

        private void FillToolBar()
        {
            if (toolBar == null) return;
            itemRuntimeInfos.ForEach(r => r.DetachFromPanel());
            itemRuntimeInfos.Clear();
            toolBar.Items.Clear();

            var elements = ContainerManager.DefinitionManager
                .GetDefinitionsByPerspective(ToolBarType, perspective ?? typeof(IPerspective))
                .OfType<ToolBarElementDefinition>()
                .OrderBy(e => e.OrderIndex)
                .ToList();
            foreach (var element in elements)
            {
                UIElementRuntimeInfo itemRuntimeInfo;
                toolBar.Items.Add(element.CreateToolBarItem(ContainerManager, out itemRuntimeInfo));
                if (itemRuntimeInfo != null)
                    itemRuntimeInfos.Add(itemRuntimeInfo);
            }
        }
    }
}
