/*
 * Hands out one shared instance per event type. Each event is built by the Unity container the
 * first time its type is asked for, then cached in a dictionary keyed by that type, so later calls
 * return the same object.
 */
using System;
using Microsoft.Practices.Composite.Events;
using Unity;
using System.Collections.Generic;

namespace Obrivan.CAL.Services
{
    public class UnityEventAggregator : IEventAggregator
    {
        private IUnityContainer container;
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        public UnityEventAggregator(IUnityContainer container)
        {
            Container = container;
        }

        public TEventType GetEvent<TEventType>() where TEventType: EventBase
        {
            EventBase existingEvent;
            if (!events.TryGetValue(typeof(TEventType), out existingEvent))
            {
                TEventType newEvent = Container.Resolve<TEventType>();
                existingEvent = newEvent;
                // The new event is stored before returning, so the next request for this type
                // takes the cast path below and skips the container.
                events[typeof(TEventType)] = existingEvent;
                return newEvent;
            }
            return (TEventType)existingEvent;
        }

        public IUnityContainer Container
        {
            get { return container; }
            private set { container = value; }
        }
    }
}
