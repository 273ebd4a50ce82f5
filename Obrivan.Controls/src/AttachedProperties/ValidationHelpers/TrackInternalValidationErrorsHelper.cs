/*
 * Mirrors the validation errors raised inside an element into the element's own InternalErrors
 * collection and keeps HasInternalErrors in step with whether that collection is empty. The
 * constructor publishes the collection and subscribes to the routed Validation error event.
 * Dispose unsubscribes and sets the published collection back to null.
 */
using System;
using System.Collections.ObjectModel;

namespace Obrivan.Controls.AttachedProperties.ValidationHelpers
{
    using System.Windows;
    using System.Windows.Controls;

    internal class TrackInternalValidationErrorsHelper : IDisposable
    {
        public TrackInternalValidationErrorsHelper(FrameworkElement owner)
        {
            Owner = owner;
            AttachedProperties.Validation.SetInternalErrors(owner, errorCollection = new ObservableCollection<ValidationError>());
            // handledEventsToo is true so that errors from descendants still arrive after another
            // handler has marked them handled.
            owner.AddHandler(System.Windows.Controls.Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnValidationError), true);
        }

        private readonly ObservableCollection<ValidationError> errorCollection;

        private void OnValidationError(object sender, ValidationErrorEventArgs e)
        {
            if (e.Action == ValidationErrorEventAction.Added)
            {
                errorCollection.Add(e.Error);
            }
            else
            {
                // Any action other than Added is treated as a removal.
                errorCollection.Remove(e.Error);
            }
            // The flag is recomputed after each change: if two errors are added and then one is
            // removed, the count is 1, so the flag stays true.
            AttachedProperties.Validation.SetHasInternalErrors(Owner, errorCollection.Count != 0);
        }


        public FrameworkElement Owner { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            System.Windows.Controls.Validation.RemoveErrorHandler(Owner, new EventHandler<ValidationErrorEventArgs>(OnValidationError));
            AttachedProperties.Validation.SetInternalErrors(Owner, null);
        }
    }
}
