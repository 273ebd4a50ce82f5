/*
 * Mirrors the attached IsChecked onto a RadioButton and copies the button's state back. The first
 * change hooks Checked and Unchecked once, tracked by a bool attached flag. Every change then
 * writes the new value to the button. The reverse path writes the button's value into the attached
 * property. This does not loop, because WPF calls change callbacks only when the value actually
 * differs.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Utils;
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.RadioButtonHelpers {
	class IsChecked : PropertyHelpersBase<System.Windows.Controls.RadioButton> {
		#region Public Static Fields
		public static readonly DependencyProperty IsCheckedHandlerSetProperty =
			DependencyProperty.RegisterAttached("IsCheckedHandlerSet", typeof(bool), typeof(IsChecked),
				new UIPropertyMetadata(false));
		#endregion
		#region Public Static Methods
		/// <summary>
		/// The handler-set flag ensures repeated changes do not add duplicate Checked/Unchecked
		/// handlers.
		/// </summary>
		public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var radio = CheckAndCast(d);
			if(!GetIsCheckedHandlerSet(radio)) {
				radio.Checked += radio_Checked;
				radio.Unchecked += radio_Checked;
				SetIsCheckedHandlerSet(radio, true);
			}
			var isChecked = (bool?)e.NewValue;
			radio.IsChecked = isChecked;
		}
		#endregion
		#region Private Static Methods
		/// <summary>
		/// Serves both Checked and Unchecked by copying the button's current IsChecked into the
		/// attached property.
		/// </summary>
		static void radio_Checked(object sender, RoutedEventArgs e) {
			var radio = CheckAndCast(sender);
			RadioButton.SetIsChecked(radio, radio.IsChecked);
		}
		public static bool GetIsCheckedHandlerSet(DependencyObject obj) {
			return (bool)obj.CheckedGetValue(IsCheckedHandlerSetProperty);
		}

		public static void SetIsCheckedHandlerSet(DependencyObject obj, bool value) {
			obj.CheckedSetValue(IsCheckedHandlerSetProperty, value);
		}

		#endregion
	}
}
