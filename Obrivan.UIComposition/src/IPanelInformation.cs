/*
 * Describes one panel: its definition, runtime info, hosting container, view, view model, numeric
 * identifier and per-perspective UI entries. It also holds settable resource-manager data,
 * attachment state and creation details.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition
{
    public interface IPanelInformation
    {
        UIElementDefinition Definition { get; }

        UIElementRuntimeInfo RuntimeInfo { get; }

        FrameworkElement Container { get; }

        object View { get; }

        object ViewModel { get; }

        int Identifier { get; }

        IEnumerable<IPanelUIInformation> UIInformation { get; }

        object ResourceManagerInformation { get; set; }

        bool IsAttached { get; set; }

        PanelCreationInformation CreationInformation { get; set; }
    }
}
