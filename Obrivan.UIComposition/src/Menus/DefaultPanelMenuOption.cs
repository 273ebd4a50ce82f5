/*
 * Holds a default menu path as metadata of the menu definition manager, and PanelMenuOption reads
 * it as the base path for panel items. Only one instance is allowed, registration and override do
 * nothing, and Clone copies it by properties.
 */
using Obrivan.UIComposition.Paneling;
using Obrivan.UIComposition.Paneling.Definitions;
using System;

namespace Obrivan.UIComposition.Menus
{
    public class DefaultPanelMenuOption : IDefinitionMetadata, ICloneable
    {
        public bool SupportsMultiple
        {
            get { return false; }
        }

        public void OwnerRegistered(Unity.IUnityContainer container, object newOwner)
        {
        }

        public void Overridden(Unity.IUnityContainer container, object oldOwner)
        {
        }

        public bool IsContainerSupported(object container)
        {
            return container is MenuDefinitionManager;
        }
        MenuPath menuPath;
        public MenuPath MenuPath { get => menuPath; set => menuPath = value; }

        public object Clone()
        {
            return Utils.ReflectionUtils.CloneByProperties<DefaultPanelMenuOption>(this);
        }
    }
}
