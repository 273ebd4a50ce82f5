/*
 * Registers an attached double MinWidth property for column headers, with getter and setter that
 * go through CheckedGetValue and CheckedSetValue; value changes are passed to
 * MinWidth.OnPropertyChanged.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Controls.AttachedProperties.GridViewColumnHeaderHelpers;
using Obrivan.Utils;
using JetBrains.Annotations;

namespace Obrivan.Controls.AttachedProperties
{
	public static class GridViewColumnHeader
	{
		/// <summary>
		/// The default is -1, and WPF calls the change callback only when the effective value
		/// changes, so setting -1 on a fresh header runs no callback.
		/// </summary>
		public static readonly DependencyProperty MinWidthProperty =
			DependencyProperty.RegisterAttached("MinWidth", typeof(double), typeof(GridViewColumnHeader),
			                                    new UIPropertyMetadata(-1d, MinWidth.OnPropertyChanged));

		public static double GetMinWidth([NotNull] DependencyObject obj)
		{
			return (double)obj.CheckedGetValue(MinWidthProperty);
		}

		public static void SetMinWidth([NotNull] DependencyObject obj, double value)
		{
			obj.CheckedSetValue(MinWidthProperty, value);
		}
	}
}
