/*
 * Supplies the subscribe step for listeners on selection events derived from SelectionBase<TArgs>.
 * Subscription is handled by CommandEventListenerBase. Unlike CommandEventListener, the listener
 * receives the selection event object itself, not a separate payload. AutoInvalidateOnSelection
 * fixes the listener to one that invalidates the owner, and it accepts only invalidateable owners.
 */
using Obrivan.CAL.Selection;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Presentation.Events;
using System;

namespace Obrivan.UIComposition.Common
{
    public class CommandSelectionListener<TEvent, TArgs> : CommandEventListenerBase<TEvent>
        where TEvent : SelectionBase<TArgs>
    {
        public Action<Object, TEvent> Listener { get; private set; }

        public CommandSelectionListener()
        {
        }

        public CommandSelectionListener(Action<object, TEvent> listener)
        {
            Listener = listener;
        }

        protected override Microsoft.Practices.Composite.Events.SubscriptionToken Subscribe(TEvent ev)
        {
            // The handler argument is cast to TEvent before it reaches Listener; Owner is read at
            // event time and delivery runs on the UI thread.
            return ev.Subscribe(a => Listener(Owner, (TEvent)a), ThreadOption.UIThread);
        }

        public override object Clone()
        {
            return this.CloneByProperties();
        }
    }

    public class AutoInvalidateOnSelection<TEvent, TArgs> : CommandSelectionListener<TEvent, TArgs>
        where TEvent : SelectionBase<TArgs>
    {
        static Action<Object, TEvent> InvalidateCommand = (cmd, s) => ((IInvalidateableObject)cmd).Invalidate();
        public AutoInvalidateOnSelection()
            : base(InvalidateCommand)
        {
        }

        /// <summary>
        /// This is restricted to IInvalidateableObject because InvalidateCommand casts the owner to
        /// that type.
        /// </summary>
        public override bool IsContainerSupported(object container)
        {
            return container is IInvalidateableObject;
        }
    }
}
