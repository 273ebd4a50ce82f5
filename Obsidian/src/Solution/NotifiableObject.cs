/*
 * Base class for objects that report property changes through a Notificator bound to the object.
 * SetProperty runs an optional validator, ignores equal values, stores the new value and raises a
 * change that carries both old and new values. SetCollectionProperty does the same and then moves
 * collection watching from the old collection to the new one.
 */
namespace Obsidian.Solution
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Xml.Serialization;

    #region using

    #endregion

    public class NotifiableObject
    {
        #region Data member

        private Notificator _notificator;

        #endregion

        #region Ctor

        public NotifiableObject()
        {
            ResetNotificator();
        }

        #endregion

        #region interface

        /// <summary>
        /// The constructor calls this, so Notificator is set once construction finishes; a later
        /// call swaps in a fresh notificator.
        /// </summary>
        protected void ResetNotificator()
        {
            _notificator = new Notificator(this);
        }

        /// <summary>
        /// Returns false, leaving the field untouched and raising nothing, when the validator
        /// rejects the value or the value equals the current one under the default comparer.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T field, 
                                              T value, 
                                              PropertyChangedEventArgs propArgs,
                                              Func<T, bool> validator = null)
        {
            if (validator != null && 
                !validator(value))
            {
                return false;
            }

            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            // The old value is kept before the overwrite so the event can report it next to the
            // new one.
            T saveField = field;

            field = value;

            _notificator.RaisePropertyChanged(
                new PropertyChangedEventArgsExt(propArgs.PropertyName, saveField, field));

            return true;
        }

        protected bool SetCollectionProperty<T>(ref T field,
                                                T value,
                                                PropertyChangedEventArgs propArgs)
            where T : class, INotifyCollectionChanged
        {
            // The old reference is captured first because SetProperty overwrites the field.
            T saveField = field;

            // Watching is moved only when the value actually changed; a rejected or equal value
            // leaves the watched collection as it was.
            if (!SetProperty(ref field, value, propArgs))
            {
                return false;
            }

            _notificator.UnWatchCollection(saveField);
            _notificator.WatchCollection(field);

            return true;
        }

        public INotificator Notificator
        {
            get { return _notificator; }
        }

        #endregion
    }
}
