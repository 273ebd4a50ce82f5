/*
 * Declares three bool attached properties for list items, each false by default. Their getters and
 * setters go through CheckedGetValue and CheckedSetValue, and each change is handed to a helper
 * class's callback.
 */
using System.Windows;
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;
using Obrivan.Controls.AttachedProperties.ListBoxItemHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    public static class ListBoxItem
    {
        #region EasySelection

        /// <summary>
        /// Changes run EasySelection.OnPropertyChanged, which hooks mouse presses on the item so
        /// they select it.
        /// </summary>
        public static readonly DependencyProperty EasySelectionProperty =
            DependencyProperty.RegisterAttached("EasySelection", typeof(bool), typeof(ListBoxItem), new UIPropertyMetadata(false, EasySelection.OnPropertyChanged));

        public static bool GetEasySelection(DependencyObject obj)
        {
            // The cast relies on the property being registered as bool, which it is above.
            return (bool)obj.CheckedGetValue(EasySelectionProperty);
        }

        public static void SetEasySelection(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(EasySelectionProperty, value);
        }


        #endregion

        #region ViewModelSelection

        /// <summary>
        /// Changes are routed to ViewModelSelection.PropertyChanged.
        /// </summary>
        public static readonly DependencyProperty ViewModelSelectionProperty =
            DependencyProperty.RegisterAttached("ViewModelSelection", typeof(bool), typeof(ListBoxItem), new UIPropertyMetadata(
                    false, new PropertyChangedCallback(ViewModelSelection.PropertyChanged)));

        public static bool GetViewModelSelection(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(ViewModelSelectionProperty);
        }

        public static void SetViewModelSelection(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(ViewModelSelectionProperty, value);
        }
        #endregion

        #region KeepSelectedInView


        /// <summary>
        /// Changes are routed to KeepSelectedInView.OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty KeepSelectedInViewProperty =
            DependencyProperty.RegisterAttached("KeepSelectedInView", typeof(bool), typeof(ListBoxItem), new UIPropertyMetadata(false, new PropertyChangedCallback(KeepSelectedInView.OnPropertyChanged)));


        public static bool GetKeepSelectedInView(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(KeepSelectedInViewProperty);
        }

        public static void SetKeepSelectedInView(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(KeepSelectedInViewProperty, value);
        }
        #endregion
    }
}
