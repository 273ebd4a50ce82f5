/*
 * Event argument types for creating a tab with given content and for renaming a tab.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Obrivan.Utils;

namespace Obrivan.Controls.Logging
{
	public class NewTabItemEventArgs : EventArgs
	{
		public object Content { get; set; }
	}

	public class RenameTabItemEventArgs : EventArgs
	{
		public TabItem TabItem { get; private set; }
		/// <summary>
		/// Constructing the arguments sets the tab's Header at once, before any handler sees them.
		/// </summary>
		public RenameTabItemEventArgs(TabItem tabItem, string newName)
		{
			this.TabItem = tabItem;
			this.TabItem.Header = newName;
		}
	}
}
