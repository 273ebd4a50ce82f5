/*
 * Presence of one panel within one perspective, with enabled, active, transiently active and name
 * state that raises property-change notifications.
 */
using System;
using System.ComponentModel;

namespace Obrivan.UIComposition
{
    public interface IPanelUIInformation : INotifyPropertyChanged
    {
        IPanelInformation PanelInformation { get; }

        Type Perspective { get; }

        int Identifier { get; }

        bool IsEnabled { get; set; }

        bool IsActive { get; set; }
        bool IsTransientlyActive { get; set; }

        string Name { get; set; }
    }
}
