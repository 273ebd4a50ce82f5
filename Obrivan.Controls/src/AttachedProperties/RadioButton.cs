/*
 * Declares the nullable bool attached property IsChecked, default null;
 * RadioButtonHelpers.IsChecked keeps it in step with a RadioButton's own IsChecked.
 */
using System.Windows;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties {

	public static class RadioButton {
		public static readonly DependencyProperty IsCheckedProperty =
			DependencyProperty.RegisterAttached("IsChecked", typeof(bool?), typeof(RadioButton),
			new UIPropertyMetadata(null, RadioButtonHelpers.IsChecked.OnPropertyChanged));

		public static bool? GetIsChecked(DependencyObject obj) {
			return (bool?)obj.CheckedGetValue(IsCheckedProperty);
		}

		public static void SetIsChecked(DependencyObject obj, bool? value) {
			obj.CheckedSetValue(IsCheckedProperty, value);
		}
	}

}
