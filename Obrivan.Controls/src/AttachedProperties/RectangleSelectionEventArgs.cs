/*
 * Routed event arguments carrying the selected elements; SelectedItems can be set only inside this
 * assembly.
 */
using System.Windows;
using System.Collections.Generic;

namespace Obrivan.Controls.AttachedProperties {
	public class RectangleSelectionEventArgs : RoutedEventArgs {
		public RectangleSelectionEventArgs(RoutedEvent routedEvent) : base(routedEvent) {
		}
		public IEnumerable<System.Windows.FrameworkElement> SelectedItems { get;internal set; }
	}
}
