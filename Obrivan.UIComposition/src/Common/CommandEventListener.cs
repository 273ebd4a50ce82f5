/*
 * Supplies the subscribe step for listeners on a CompositePresentationEvent<TArgs>. The base class
 * resolves the event, keeps the token and unsubscribes. This class subscribes a handler that calls
 * Listener with the current owner and the event payload. AutoInvalidateOnEvent fixes the listener
 * to one that invalidates the owner.
 */
using Microsoft.Practices.Composite.Presentation.Events;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Events;
using System;

namespace Obrivan.UIComposition.Common
{
    public class CommandEventListener<TEvent, TArgs> : CommandEventListenerBase<TEvent>
        where TEvent : CompositePresentationEvent<TArgs>
    {
        public Action<Object, TArgs> Listener { get; private set; }

        public CommandEventListener()
        {
        }

        public CommandEventListener(Action<object, TArgs> listener)
        {
            Listener = listener;
        }

        protected override SubscriptionToken Subscribe(TEvent ev)
        {
            // Owner is read when the event fires, so the latest registered owner is used; delivery
            // is marshalled to the UI thread.
            return ev.Subscribe(a => Listener(Owner, a), ThreadOption.UIThread, true);
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }

    public class AutoInvalidateOnEvent<TEvent, TArgs> : CommandEventListener<TEvent, TArgs>
        where TEvent : CompositePresentationEvent<TArgs>
    {
        /// <summary>
        /// A single static delegate is shared by all instances; its first argument is the owner,
        /// cast to IInvalidateableObject.
        /// </summary>
        static Action<Object, TArgs> InvalidateCommand = (cmd, a) => ((IInvalidateableObject)cmd).Invalidate();
        public AutoInvalidateOnEvent()
            : base(InvalidateCommand)
        {
        }
    }
}
