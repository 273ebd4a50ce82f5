/*
 * Gives panel menu managers typed access to their panel option definition and to the panel
 * container manager reached through the menu manager; subclasses use both to find panel
 * information and build their items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Obrivan.UIComposition.Paneling;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;


namespace Obrivan.UIComposition.Menus
{
    /// <summary>
    /// Shared base for panel menu managers. Items start hidden, and a null perspective list counts
    /// as empty.
    /// </summary>
    public abstract class PanelMenuOptionManagerBase : BaseMenuItemManager
    {
        public new PanelMenuOptionDefinition Definition
        {
            // The cast succeeds as long as base.Definition still holds the
            // PanelMenuOptionDefinition passed to the constructor.
            get { return (PanelMenuOptionDefinition)base.Definition; }
        }

        public PanelContainerManager ContainerManager
        {
            // Read through MenuManager on each access rather than stored, so it follows whichever
            // MenuManager is current.
            get { return MenuManager.ContainerManager; }
        }

        protected PanelMenuOptionManagerBase(PanelMenuOptionDefinition panelDefinition) : base(panelDefinition)
        {
        }
        protected override IEnumerable<Type> Perspectives
        {
            get 
            { 
                return Definition.Perspectives??Enumerable.Empty<Type>();
            }
        }

        public override bool DefaultItemVisibility
        {
            get { return false; }
        }
    }
}
