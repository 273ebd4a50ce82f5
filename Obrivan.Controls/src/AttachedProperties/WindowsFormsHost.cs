/*
 * Registers an attached boolean EnableMouseEventRouting property for Windows Forms hosts, with a
 * getter and setter that go through CheckedGetValue and CheckedSetValue; changes go to
 * EnableMouseEventRouting.OnPropertyChanged.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Controls.AttachedProperties.WindowsFormsHostHelpers;
using Obrivan.Utils;
using JetBrains.Annotations;

namespace Obrivan.Controls.AttachedProperties
{
	public static class WindowsFormsHost
	{
		#region Properties

		/// <summary>
		/// The default is false, and WPF calls the callback only when the effective value changes,
		/// so setting false on a fresh host does nothing.
		/// </summary>
		public static readonly DependencyProperty EnableMouseEventRoutingProperty =
			DependencyProperty.RegisterAttached("EnableMouseEventRouting", typeof(bool), typeof(WindowsFormsHost),
			                                    new PropertyMetadata(false, EnableMouseEventRouting.OnPropertyChanged));

		public static bool GetEnableMouseEventRouting([NotNull] DependencyObject obj)
		{
			return (bool)obj.CheckedGetValue(EnableMouseEventRoutingProperty);
		}

		public static void SetEnableMouseEventRouting([NotNull] DependencyObject obj, bool value)
		{
			obj.CheckedSetValue(EnableMouseEventRoutingProperty, value);
		}

		#endregion
	}
}
