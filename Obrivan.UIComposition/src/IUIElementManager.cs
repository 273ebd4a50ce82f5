/*
 * Exposes a UI element manager's definition manager and the events raised for container
 * attachment, panel container creation, perspective changes and panel removal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Obrivan.UIComposition
{
    public interface IUIElementManager
    {
        event EventHandler<UIElementManagerEventArgs> ContainerAttached;
        event EventHandler<UIElementManagerEventArgs> PanelContainerCreated;
        event EventHandler<UIElementManagerEventArgs> PerspectiveChanged;
        event EventHandler<UIElementManagerEventArgs> PanelRemoved;
        UIDefinitionManager DefinitionManager { get; }
    }
}
