using System;
using System.Collections.Generic;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;

namespace Obrivan.CAL.Selection
{
    /// <summary>
    /// A selection seen without its item type.
    /// </summary>
    public interface ISelection
    {
        object Value { get; set; }

        ICollection<object> Values { get; }

        Type SelectionType { get; }

        SubscriptionToken Subscribe(Action<ISelection> act, ThreadOption threadOpt, bool keepSubscriberReferenceAlive);

        void Unsubscribe(SubscriptionToken token);

        void ForcePublish();
    }

    public interface ISelection<T> : ISelection
    {
        SubscriptionToken Subscribe(Action<ISelection<T>> act, ThreadOption threadOpt, bool keepSubscriberReferenceAlive);
    }
}
