/*
 * Marks a method as handler for an event type, with the thread option to deliver on; the
 * one-argument constructor uses the UI thread, and a method may carry several marks.
 */
using System;
using Microsoft.Practices.Composite.Presentation.Events;

namespace Obrivan.CAL.Services
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class HandlesAttribute : Attribute
    {
        public ThreadOption ThreadOption { get; private set; }

        public Type EventType { get; private set; }

        public HandlesAttribute(Type eventType)
            : this(eventType, ThreadOption.UIThread)
        {
        }

        public HandlesAttribute(Type eventType, ThreadOption threadOption)
        {
            this.EventType = eventType;
            this.ThreadOption = threadOption;
        }
    }
}
