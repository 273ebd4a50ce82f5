/*
 * Declares a subpanel's change event, its settable active flag, and an activation check.
 */
using System;

namespace Obrivan.UIComposition.Paneling.Definitions
{
    public interface INotifySubpanelChanged
    {
        event EventHandler SubpanelMustChange;

        bool IsSubpanelActive { get; set; }

        bool CanSubpanelActivate();
    }
}
