/*
 * Keeps one SelectionRectangleHelper per element in an attached property. Every change disposes
 * the stored helper, and a true value creates a new one for the element. The element must pass
 * CheckAndCast as a UIElement.
 */
using System.Windows;
using Obrivan.Utils;
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.RectangleSelectionHelpers {
	class EnableRectangleSelection : PropertyHelpersBase<UIElement> {
		public static readonly DependencyProperty SelectionRectangleHelperProperty =
			DependencyProperty.RegisterAttached("SelectionRectangleHelper", typeof(SelectionRectangleHelper),
			typeof(EnableRectangleSelection), new PropertyMetadata(null));

		/// <summary>
		/// For example, false to true creates a helper. True to false disposes the old one and sets
		/// none. Setting true again disposes the current helper before creating a fresh one.
		/// </summary>
		public static void OnChanged(DependencyObject o, DependencyPropertyChangedEventArgs args) {
			var disposable = GetSelectionRectangleHelper(o);
			if(disposable != null) disposable.Dispose();
			if(true.Equals(args.NewValue))
				SetSelectionRectangleHelper(o, new SelectionRectangleHelper(CheckAndCast(o)));
		}
		public static SelectionRectangleHelper GetSelectionRectangleHelper(DependencyObject obj) {
			return (SelectionRectangleHelper)obj.CheckedGetValue(SelectionRectangleHelperProperty);
		}

		public static void SetSelectionRectangleHelper(DependencyObject obj, SelectionRectangleHelper value) {
			obj.CheckedSetValue(SelectionRectangleHelperProperty, value);
		}
	}
}
