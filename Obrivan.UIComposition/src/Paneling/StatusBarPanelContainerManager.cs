/*
 * Builds a WPF status bar out of panel definitions. Each panel gets its own StatusBarItem, docked
 * by its StatusBarMetadata alignment, and panels are created in OrderIndex order. The base manager
 * is expected to call these overrides in sequence: create the item, attach the view as its
 * content, detach it, then remove the item. Each step reads and writes the same PanelInformation,
 * whose Container is set at creation and used by the later steps.
 */
using Obrivan.UIComposition.Paneling.Definitions;
using System.Linq;
using Obrivan.Utils;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Collections.Generic;
using Microsoft.Practices.Composite.Events;
using System;

namespace Obrivan.UIComposition.Paneling
{
    public class StatusBarPanelContainerManager : PanelContainerManager
    {
        public StatusBarPanelContainerManager(UIDefinitionManager definitionManager, Type context)
            : base(definitionManager, context)
        {
        }

        /// <summary>
        /// Hides the base Container with a typed view; the cast throws if the base holds anything
        /// other than a StatusBar.
        /// </summary>
        public new StatusBar Container
        {
            get { return (StatusBar)base.Container; }
        }

        protected override void CreatePanelContainer(PanelInformation info)
        {
            info.AssertParameterNotNull("info");

            // The StatusBarItem is the ContentControl that AttachRtiToContainer and
            // DetachRtiFromContainer later cast info.Container back to.
            var dockPanel = new StatusBarItem();

            // The horizontal position within the dock for StatusBarItems
            // with Dock.Left is from left to right - this is what we want
            // in all cases - those that had Dock.Right are already ordered
            // correctly (the default metadata was used for those)
            dockPanel.CheckedSetValue(DockPanel.DockProperty,
                info.Definition.Metadata.GetValue((StatusBarMetadata a) => a.Alignment, Dock.Left));

            // Storing the item in info.Container is what lets DestroyPanelContainer find and
            // remove it from the status bar's Items.
            Container.Items.Add(dockPanel);
            info.Container = dockPanel;
        }

        protected override void AttachRtiToContainer(PanelInformation info)
        {
            info.AssertParameterNotNull("info");

            // Attaching and detaching only swap the item's Content, so the item keeps its place
            // and dock while a view comes and goes.
            info.RuntimeInfo.Attacher = (v, rti) => ((ContentControl)info.Container).Content = v;
            info.RuntimeInfo.Detacher = (v, rti) => ((ContentControl)info.Container).Content = null;
            info.RuntimeInfo.AttachToPanel();
        }

        protected override void DetachRtiFromContainer(PanelInformation info)
        {
            info.AssertParameterNotNull("info");
            info.RuntimeInfo.DetachFromPanel();
        }

        protected override void DestroyPanelContainer(PanelInformation info)
        {
            info.AssertParameterNotNull("info");
            Container.Items.Remove(info.Container);
        }

        public override IEnumerable<UIElementDefinition> PanelDefinitions
        {
            get
            {
                // OrderBy is stable, so panels with the same OrderIndex, or with none (read as 0),
                // keep the order given by the base collection; for example, indices 2, unset, 1
                // become unset, 1, 2.
                return base.PanelDefinitions.OrderBy(p =>
                    p.Metadata.GetValue((StatusBarMetadata a) => a.OrderIndex, 0));
            }
        }
    }
}
