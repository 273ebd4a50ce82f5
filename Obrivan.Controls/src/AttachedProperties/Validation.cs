/*
 * Defines three attached properties: a TrackInternalValidationErrors switch, a HasInternalErrors
 * flag and an InternalErrors list of ValidationError. Only the switch has a change callback, which
 * goes to TrackInternalValidationErrors.OnPropertyChanged to create or dispose a helper for each
 * element. The other two properties have no logic here and hold whatever is written to them. These
 * accessors call GetValue and SetValue directly instead of the checked variants used in the other
 * property classes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Obrivan.Controls.AttachedProperties
{
	public static class Validation
	{
		#region TrackInternalValidationErrors

		public static bool GetTrackInternalValidationErrors(DependencyObject obj)
		{
			return (bool)obj.GetValue(TrackInternalValidationErrorsProperty);
		}

		public static void SetTrackInternalValidationErrors(DependencyObject obj, bool value)
		{
			obj.SetValue(TrackInternalValidationErrorsProperty, value);
		}

		/// <summary>
		/// The callback casts the target to FrameworkElement, so this switch is meant for
		/// FrameworkElement targets only.
		/// </summary>
		public static readonly DependencyProperty TrackInternalValidationErrorsProperty =
			DependencyProperty.RegisterAttached("TrackInternalValidationErrors", typeof(bool), typeof(Validation), new PropertyMetadata(false, ValidationHelpers.TrackInternalValidationErrors.OnPropertyChanged));
		#endregion

		#region HasInternalErrors

		public static bool GetHasInternalErrors(DependencyObject obj)
		{
			return (bool)obj.GetValue(HasInternalErrorsProperty);
		}

		public static void SetHasInternalErrors(DependencyObject obj, bool value)
		{
			obj.SetValue(HasInternalErrorsProperty, value);
		}

		/// <summary>
		/// No callback links this flag to InternalErrors; the two are written separately.
		/// </summary>
		public static readonly DependencyProperty HasInternalErrorsProperty =
			DependencyProperty.RegisterAttached("HasInternalErrors", typeof(bool), typeof(Validation), new PropertyMetadata(false));
		#endregion

		#region InternalErrors

		public static IList<ValidationError> GetInternalErrors(DependencyObject obj)
		{
			return (IList<ValidationError>)obj.GetValue(InternalErrorsProperty);
		}

		public static void SetInternalErrors(DependencyObject obj, IList<ValidationError> value)
		{
			obj.SetValue(InternalErrorsProperty, value);
		}

		/// <summary>
		/// The default is null rather than an empty list, so callers of GetInternalErrors must
		/// handle null.
		/// </summary>
		public static readonly DependencyProperty InternalErrorsProperty =
			DependencyProperty.RegisterAttached("InternalErrors", typeof(IList<ValidationError>), typeof(Validation), new PropertyMetadata(null));
		#endregion
	}
}
