using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.GridViewColumnHeaderHelpers
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Keeps the header's column at least MinWidth wide: a resize below it is put back. A negative
	/// value (the default) leaves the column free.
	/// </summary>
	internal class MinWidth : PropertyHelpersBase<System.Windows.Controls.GridViewColumnHeader>
	{
		public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var header = CheckAndCast(d);
			header.SizeChanged -= OnHeaderSizeChanged;
			if ((double)e.NewValue >= 0)
			{
				header.SizeChanged += OnHeaderSizeChanged;
				Enforce(header, header.ActualWidth);
			}
		}

		private static void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged)
				Enforce(CheckAndCast(sender), e.NewSize.Width);
		}

		private static void Enforce(System.Windows.Controls.GridViewColumnHeader header, double width)
		{
			var minWidth = AttachedProperties.GridViewColumnHeader.GetMinWidth(header);
			// Headers of the padding column have no Column; a header not yet laid out has width 0
			// and is left alone until it is.
			if (header.Column == null || minWidth < 0 || width <= 0)
				return;
			if (width < minWidth)
				header.Column.Width = minWidth;
		}
	}
}
