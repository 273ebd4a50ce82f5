/*
 * Hosts each panel in its own ContentControl added to a Grid and shows a view by setting that
 * control's Content. The overrides share state only through info.Container, so
 * CreatePanelContainer must run before attach, detach or destroy.
 */
using System;
using System.Collections.Generic;
using Obrivan.UIComposition.Paneling;
using System.Windows.Controls;
using System.Windows;

namespace Obrivan.UIComposition
{
    public class GridPanelContainerManager : PanelContainerManager
    {
        public GridPanelContainerManager(UIDefinitionManager definitionManager, Type context)
            : base(definitionManager, context)
        { }

        /// <summary>
        /// Hides the base property; the cast throws if the base container is not a Grid.
        /// </summary>
        public new Grid Container
        {
            get { return (Grid)base.Container; }
        }

        protected override void CreatePanelContainer(PanelInformation info)
        {
            // No row or column is set, so every panel lands in cell 0,0.
            var c = new ContentControl();
            Container.Children.Add(c);
            info.Container = c;
        }

        protected override void AttachRtiToContainer(PanelInformation info)
        {
            info.RuntimeInfo.Attacher = (v, rti) => ((ContentControl)info.Container).Content = v;
            info.RuntimeInfo.Detacher = (v, rti) => ((ContentControl)info.Container).Content = null;
            info.RuntimeInfo.AttachToPanel();
        }

        protected override void DetachRtiFromContainer(PanelInformation info)
        {
            info.RuntimeInfo.DetachFromPanel();
        }

        protected override void DestroyPanelContainer(PanelInformation info)
        {
            Container.Children.Remove(info.Container);
        }
    }
}
