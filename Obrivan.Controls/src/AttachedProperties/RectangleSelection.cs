/*
 * Gathers the public rectangle-selection surface. It holds a bubbling SelectionCompleted routed
 * event with add/remove accessors and four attached bool properties. The two enable properties
 * send their changes to helper classes: EnableRectangleSelection and
 * EnableViewModelRectangleSelection. IsStartSelectionVisible (default true) and IsSelectionTarget
 * (default false) have no change callback here and are only stored.
 */
using Obrivan.Utils;
using Obrivan.Controls.AttachedProperties.RectangleSelectionHelpers;
using System.Windows;

namespace Obrivan.Controls.AttachedProperties {
	public static class RectangleSelection {
		/// <summary>
		/// Handlers use the RectangleSelectionCompleted delegate. The event bubbles up from the
		/// element that raises it.
		/// </summary>
		public static readonly RoutedEvent SelectionCompletedEvent =
			EventManager.RegisterRoutedEvent("SelectionCompleted",
			RoutingStrategy.Bubble, typeof(RectangleSelectionCompleted), typeof(RectangleSelection));

		/// <summary>
		/// The owner is cast to UIElement, so any other DependencyObject throws
		/// InvalidCastException.
		/// </summary>
		public static void AddSelectionCompletedHandler(DependencyObject o, RectangleSelectionCompleted handler) {
			((UIElement)o).AddHandler(SelectionCompletedEvent, handler);
		}
		public static void RemoveSelectionCompletedHandler(DependencyObject o, RectangleSelectionCompleted handler) {
			((UIElement)o).RemoveHandler(SelectionCompletedEvent, handler);
		}

		#region IsStartSelectionVisible
		/// <summary>
		/// Defaults to true, and changes run no callback.
		/// </summary>
		public static readonly DependencyProperty IsStartSelectionVisibleProperty =
			DependencyProperty.RegisterAttached("IsStartSelectionVisible", typeof(bool), typeof(RectangleSelection),
			new PropertyMetadata(true));

		public static bool GetIsStartSelectionVisible(DependencyObject obj) {
			return (bool)obj.CheckedGetValue(IsStartSelectionVisibleProperty);
		}

		public static void SetIsStartSelectionVisible(DependencyObject obj, bool value) {
			obj.CheckedSetValue(IsStartSelectionVisibleProperty, value);
		}
		#endregion
		#region IsSelectionTarget

		/// <summary>
		/// Defaults to false, and changes run no callback.
		/// </summary>
		public static readonly DependencyProperty IsSelectionTargetProperty =
			DependencyProperty.RegisterAttached("IsSelectionTarget", typeof(bool), typeof(RectangleSelection),
			new PropertyMetadata(false));

		public static bool GetIsSelectionTarget(DependencyObject obj) {
			return (bool)obj.CheckedGetValue(IsSelectionTargetProperty);
		}

		public static void SetIsSelectionTarget(DependencyObject obj, bool value) {
			obj.CheckedSetValue(IsSelectionTargetProperty, value);
		}
		#endregion
		#region EnableRectangleSelection

		/// <summary>
		/// EnableRectangleSelection.OnChanged disposes any existing helper and creates a new one
		/// when the value is true.
		/// </summary>
		public static readonly DependencyProperty EnableRectangleSelectionProperty =
			DependencyProperty.RegisterAttached("EnableRectangleSelection", typeof(bool), typeof(RectangleSelection),
				new PropertyMetadata(false, EnableRectangleSelection.OnChanged));

		public static bool GetEnableRectangleSelection(DependencyObject obj) {
			return (bool)obj.CheckedGetValue(EnableRectangleSelectionProperty);
		}

		public static void SetEnableRectangleSelection(DependencyObject obj, bool value) {
			obj.CheckedSetValue(EnableRectangleSelectionProperty, value);
		}
		#endregion
		#region EnableViewModelRectangleSelection

		/// <summary>
		/// Changes go to EnableViewModelRectangleSelection.OnChanged.
		/// </summary>
		public static readonly DependencyProperty EnableViewModelRectangleSelectionProperty =
			DependencyProperty.RegisterAttached("EnableViewModelRectangleSelection", typeof(bool), typeof(RectangleSelection),
				new PropertyMetadata(false, EnableViewModelRectangleSelection.OnChanged));

		public static bool GetEnableViewModelRectangleSelection(DependencyObject obj) {
			return (bool)obj.CheckedGetValue(EnableViewModelRectangleSelectionProperty);
		}

		public static void SetEnableViewModelRectangleSelection(DependencyObject obj, bool value) {
			obj.CheckedSetValue(EnableViewModelRectangleSelectionProperty, value);
		}
		#endregion
	}
}
