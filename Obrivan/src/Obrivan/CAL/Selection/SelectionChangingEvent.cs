using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Events;

namespace Obrivan.CAL.Selection
{
    /// <summary>
    /// Cancel is the only member listeners can set; the selection reads it right after the event is
    /// published.
    /// </summary>
    public class SelectionChangingEventArgs<T> : EventArgs
    {
        public SelectionBase<T> Selection { get; internal set; }
        public IEnumerable<T> NewSelection { get; internal set; }
        public IEnumerable<T> OldSelection { get; internal set; }
        public IEnumerable<T> AddedItems { get; internal set; }
        public IEnumerable<T> RemovedItems { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class SelectionChangingEvent<T> :
        EventBase
    {
        public virtual SubscriptionToken Subscribe(Action<SelectionChangingEventArgs<T>> action)
        {
            return Subscribe(action, false);
        }
        /// <summary>
        /// Subscribes a delegate to the event on the publisher's thread.
        /// </summary>
        /// <param name="action">Action to be executed when the event is published.</param>
        /// <param name="keepSubscriberReferenceAlive">Since the internal event aggregator handles 
        /// weak references in order to avoid issues of memory management, this parameter allows
        /// you to ask for executing the actions in a strong reference. Use this value carefully to 
        /// avoid memory leaks.</param>
        /// <returns>A <see cref="SubscriptionToken"/> used to unsubscribe from the event.</returns>
        public virtual SubscriptionToken Subscribe(Action<SelectionChangingEventArgs<T>> action, bool keepSubscriberReferenceAlive)
        {
            var reference = new DelegateReference(action, keepSubscriberReferenceAlive);
            return Subscribe(reference, keepSubscriberReferenceAlive);
        }
        /// <summary>
        /// Subscribes a delegate to the event on the publisher's thread.
        /// </summary>
        /// <param name="actionReference">Reference to action delegate that will execute the registration</param>
        /// <param name="keepSubscriberReferenceAlive">Since the internal event aggregator handles 
        /// weak references in order to avoid issues of memory management, this parameter allows
        /// you to ask for executing the actions in a strong reference. Use this value carefully to 
        /// avoid memory leaks.</param>
        /// <returns>A <see cref="SubscriptionToken"/> used to unsubscribe from the event.</returns>
        protected virtual SubscriptionToken Subscribe(IDelegateReference actionReference, bool keepSubscriberReferenceAlive)
        {
            var alwaysTrueFilter = new DelegateReference(new Predicate<SelectionChangingEventArgs<T>>(_ => true), true);
            var subscription = new EventSubscription<SelectionChangingEventArgs<T>>(actionReference, alwaysTrueFilter);
            return base.InternalSubscribe(subscription);
        }
        /// <summary>
        /// Runs synchronously, so a subscriber's Cancel is seen before the selection goes on.
        /// </summary>
        internal void Publish(SelectionChangingEventArgs<T> args)
        {
            InternalPublish(args);

        }
    }
}
