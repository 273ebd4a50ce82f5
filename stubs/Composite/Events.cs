// Stands in for Prism v2 "Composite" (Microsoft.Practices.Composite.dll), namespace
// Microsoft.Practices.Composite.Events: the event aggregator contract and the weak-referenced
// subscription machinery the Obrivan libraries build their events and selections on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Practices.Composite.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase;
    }

    public class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        private readonly Guid token = Guid.NewGuid();

        public bool Equals(SubscriptionToken other)
        {
            return other != null && token == other.token;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SubscriptionToken);
        }

        public override int GetHashCode()
        {
            return token.GetHashCode();
        }
    }

    public interface IDelegateReference
    {
        Delegate Target { get; }
    }

    /// <summary>
    /// Holds a delegate strongly, or only its target weakly so the subscriber can be collected.
    /// </summary>
    public class DelegateReference : IDelegateReference
    {
        private readonly Delegate strongDelegate;
        private readonly WeakReference weakTarget;
        private readonly MethodInfo method;
        private readonly Type delegateType;

        public DelegateReference(Delegate @delegate, bool keepReferenceAlive)
        {
            if (@delegate == null)
                throw new ArgumentNullException("delegate");
            if (keepReferenceAlive)
            {
                strongDelegate = @delegate;
            }
            else
            {
                weakTarget = new WeakReference(@delegate.Target);
                method = @delegate.Method;
                delegateType = @delegate.GetType();
            }
        }

        public Delegate Target
        {
            get
            {
                if (strongDelegate != null)
                    return strongDelegate;
                if (method.IsStatic)
                    return Delegate.CreateDelegate(delegateType, null, method);
                var target = weakTarget.Target;
                return target == null ? null : Delegate.CreateDelegate(delegateType, target, method);
            }
        }
    }

    public interface IEventSubscription
    {
        SubscriptionToken SubscriptionToken { get; set; }

        /// <summary>
        /// Returns null once the subscriber or its filter has been collected.
        /// </summary>
        Action<object[]> GetExecutionStrategy();
    }

    /// <summary>
    /// Calls the action on the publisher's thread when the filter accepts the payload.
    /// </summary>
    public class EventSubscription<TPayload> : IEventSubscription
    {
        private readonly IDelegateReference actionReference;
        private readonly IDelegateReference filterReference;

        public EventSubscription(IDelegateReference actionReference, IDelegateReference filterReference)
        {
            if (actionReference == null || !(actionReference.Target is Action<TPayload>))
                throw new ArgumentException("The action reference must hold an Action<" + typeof(TPayload).Name + ">.", "actionReference");
            if (filterReference == null || !(filterReference.Target is Predicate<TPayload>))
                throw new ArgumentException("The filter reference must hold a Predicate<" + typeof(TPayload).Name + ">.", "filterReference");
            this.actionReference = actionReference;
            this.filterReference = filterReference;
        }

        public Action<TPayload> Action
        {
            get { return (Action<TPayload>)actionReference.Target; }
        }

        public Predicate<TPayload> Filter
        {
            get { return (Predicate<TPayload>)filterReference.Target; }
        }

        public SubscriptionToken SubscriptionToken { get; set; }

        public virtual Action<object[]> GetExecutionStrategy()
        {
            var action = Action;
            var filter = Filter;
            if (action == null || filter == null)
                return null;
            return arguments =>
            {
                var argument = default(TPayload);
                if (arguments != null && arguments.Length > 0 && arguments[0] != null)
                    argument = (TPayload)arguments[0];
                if (filter(argument))
                    InvokeAction(action, argument);
            };
        }

        public virtual void InvokeAction(Action<TPayload> action, TPayload argument)
        {
            action(argument);
        }
    }

    /// <summary>
    /// Keeps the subscriptions of one event; dead weak subscriptions are dropped on publish.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<IEventSubscription> subscriptions = new List<IEventSubscription>();

        protected virtual SubscriptionToken InternalSubscribe(IEventSubscription eventSubscription)
        {
            if (eventSubscription == null)
                throw new ArgumentNullException("eventSubscription");
            eventSubscription.SubscriptionToken = new SubscriptionToken();
            lock (subscriptions)
            {
                subscriptions.Add(eventSubscription);
            }
            return eventSubscription.SubscriptionToken;
        }

        protected virtual void InternalPublish(params object[] arguments)
        {
            foreach (var strategy in PruneAndReturnStrategies())
                strategy(arguments);
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (subscriptions)
            {
                var subscription = subscriptions.FirstOrDefault(s => Equals(s.SubscriptionToken, token));
                if (subscription != null)
                    subscriptions.Remove(subscription);
            }
        }

        private List<Action<object[]>> PruneAndReturnStrategies()
        {
            var strategies = new List<Action<object[]>>();
            lock (subscriptions)
            {
                for (var i = subscriptions.Count - 1; i >= 0; i--)
                {
                    var strategy = subscriptions[i].GetExecutionStrategy();
                    if (strategy == null)
                        subscriptions.RemoveAt(i);
                    else
                        strategies.Insert(0, strategy);
                }
            }
            return strategies;
        }
    }
}
