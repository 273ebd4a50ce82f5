/*
 * Declares attached properties that add selection and drop-down behaviour to a WPF ComboBox. Each
 * get and set accessor goes through the CheckedGetValue and CheckedSetValue helpers. Changes to
 * SelectedValue and CloseSelectedValueChanged are handed to callbacks in the ComboBoxHelpers
 * classes. Together those callbacks close an open drop-down when the value changes or when a
 * selected tree view item inside it is clicked. SelectedValueTemplate and IsChecked have no
 * callbacks here and only store values.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Utils;
using Obrivan.Controls.AttachedProperties.ComboBoxHelpers;

namespace Obrivan.Controls.AttachedProperties
{
    public static class ComboBox
    {
        /// <summary>
        /// This property binds two ways by default, so a binding writes changes back to its source
        /// without Mode=TwoWay. Each change runs SelectedValue.OnSelectedValueChanged, which reads
        /// CloseSelectedValueChanged from the same element to decide whether to close the
        /// drop-down.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.RegisterAttached("SelectedValue",
                                                typeof(object),
                                                typeof(ComboBox),
                                                new FrameworkPropertyMetadata(null, 
                                                                              FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                                              new PropertyChangedCallback(SelectedValue.OnSelectedValueChanged)));

        public static object GetSelectedValue(DependencyObject obj)
        {
            return obj.CheckedGetValue(SelectedValueProperty);
        }

        public static void SetSelectedValue(DependencyObject obj, object value)
        {
            obj.CheckedSetValue(SelectedValueProperty, value);
        }

        /// <summary>
        /// The default is false. A change runs the callback that adds a mouse-down handler to the
        /// combo box, and the SelectedValue callback also reads this flag.
        /// </summary>
        public static readonly DependencyProperty CloseSelectedValueChangedProperty =
            DependencyProperty.RegisterAttached("CloseSelectedValueChanged",
                                                typeof(bool),
                                                typeof(ComboBox),
                                                new UIPropertyMetadata(false, CloseSelectedValueChanged.OnCloseSelectedValueChanged));

        public static bool GetCloseSelectedValueChanged(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(CloseSelectedValueChangedProperty);
        }

        public static void SetCloseSelectedValueChanged(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(CloseSelectedValueChangedProperty, value);
        }

        /// <summary>
        /// There is no default value and no change callback, so this property only holds a template
        /// for whatever reads it.
        /// </summary>
        public static readonly DependencyProperty SelectedValueTemplateProperty =
            DependencyProperty.RegisterAttached("SelectedValueTemplate",
                                                typeof(DataTemplate),
                                                typeof(ComboBox),
                                                new UIPropertyMetadata());

        public static DataTemplate GetSelectedValueTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.CheckedGetValue(SelectedValueTemplateProperty);
        }

        public static void SetSelectedValueTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.CheckedSetValue(SelectedValueTemplateProperty, value);
        }

        /// <summary>
        /// Because this property is marked Inherits, a value set on the combo box flows down to the
        /// elements below it in the tree unless they set their own value.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.RegisterAttached("IsChecked",
                                                typeof(bool),
                                                typeof(ComboBox),
                                                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static bool GetIsChecked(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(IsCheckedProperty);
        }

        public static void SetIsChecked(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(IsCheckedProperty, value);
        }
    }
}
