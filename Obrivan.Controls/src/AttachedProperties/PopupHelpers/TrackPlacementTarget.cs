/*
 * Adds a handler to Popup.Opened when the attached value becomes true and removes it when it stops
 * being true. On each opening with a placement target, a new Helper subscribes to the popup's
 * Closed event and the target's LayoutUpdated. It unsubscribes both when the popup closes.
 */
using System;
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.PopupHelpers {
	using System.Windows;
	using System.Windows.Controls.Primitives;

	internal class TrackPlacementTarget : PropertyHelpersBase<Popup> {
		public static void OnPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
			var popup = CheckAndCast(o);
			// true.Equals is false for null or non-bool values, so only a real true counts.
			if(true.Equals(e.OldValue))
				popup.Opened -= popup_Opened;
			if(true.Equals(e.NewValue))
				popup.Opened += popup_Opened;
		}
		static void popup_Opened(object sender, EventArgs e) {
			var popup = CheckAndCast(sender);
			var placementTarget = popup.PlacementTarget;
			if(placementTarget != null) {
				new Helper(popup);
			}
		}
		
		class Helper {
			private readonly Popup popup;
			public Helper(Popup popup) {
				this.popup = popup;
				var placementTarget = popup.PlacementTarget;
				if(placementTarget != null) {
					this.popup.Closed += popup_Closed;
					placementTarget.LayoutUpdated += placementTarget_LayoutUpdated;
				}
			}
			void placementTarget_LayoutUpdated(object sender, EventArgs e) {
			}
			void popup_Closed(object sender, EventArgs e) {
				// Unsubscribes only if the popup still has a placement target when it closes,
				// reading the target current at that moment.
				var popup = CheckAndCast(sender);
				var placementTarget = popup.PlacementTarget;
				if(placementTarget != null) {
					placementTarget.LayoutUpdated -= placementTarget_LayoutUpdated;
					this.popup.Closed -= popup_Closed;
				}
			}
		}
	}
}
