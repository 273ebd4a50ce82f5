/*
 * Keeps at most one TrackInternalValidationErrorsHelper per FrameworkElement in a public Helper
 * attached property. A true value creates a helper only when none is stored, so repeated true
 * values reuse the existing one. Any other value disposes the stored helper, if there is one, and
 * clears the slot.
 */
using System;
using Obrivan.Utils;
using JetBrains.Annotations;

namespace Obrivan.Controls.AttachedProperties.ValidationHelpers
{
	using System.Windows;

	internal class TrackInternalValidationErrors
	{
		#region Helper

		[NotNull] public static readonly DependencyProperty HelperProperty =
			DependencyProperty.RegisterAttached("Helper", typeof(TrackInternalValidationErrorsHelper), typeof(TrackInternalValidationErrors), new PropertyMetadata(null));

		public static void OnPropertyChanged([NotNull] DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var target = d.SafeCast<FrameworkElement>(e.Property);
			var helper = GetHelper(target);

			if (true.Equals(e.NewValue))
			{
				if (helper == null)
				{
					SetHelper(target, new TrackInternalValidationErrorsHelper(target));
				}
			}
			else
			{
				// IfNotNull skips Dispose when nothing was stored, for example when false is set
				// before any true.
				helper.IfNotNull(a => a.Dispose());
				SetHelper(target, null);
			}
		}

		public static TrackInternalValidationErrorsHelper GetHelper([NotNull] DependencyObject obj)
		{
			return (TrackInternalValidationErrorsHelper)obj.GetValue(HelperProperty);
		}

		public static void SetHelper([NotNull] DependencyObject obj, TrackInternalValidationErrorsHelper value)
		{
			obj.SetValue(HelperProperty, value);
		}
		#endregion
	}
}
