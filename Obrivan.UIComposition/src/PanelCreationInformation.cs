/*
 * Mutable bag of panel settings holding a name, an element definition and two caller-supplied
 * delegates, with no logic or validation of its own.
 */
using System;
using System.Windows;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition
{
    public class PanelCreationInformation
    {

        /// <summary>
        /// Left null unless assigned, so invoking it while unset throws.
        /// </summary>
        public Action<UIElement, UIElement, object> PanelAdder{
            get;
            set;
        }
        public Action<object> ViewModelInitor
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }

        public UIElementDefinition ElementDefinition
        {
            get; set;
        }
    }
}
