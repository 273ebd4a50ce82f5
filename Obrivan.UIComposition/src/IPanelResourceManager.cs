/*
 * Callbacks through which a resource manager follows perspective changes and the creation,
 * attachment and detachment of panels.
 */
using System;

namespace Obrivan.UIComposition
{
    public interface IPanelResourceManager
    {
        void OnPerspectiveChanged(Type perspective);
        void OnViewAttached(IPanelInformation panelInfo);
        void OnViewDetached(IPanelInformation panelInfo);
        void OnPanelInfoCreated(IPanelInformation panelInfo);
    }
}
