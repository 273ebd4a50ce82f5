// Stands in for Prism v2 "Composite" (Microsoft.Practices.Composite.Presentation.dll), namespace
// Microsoft.Practices.Composite.Presentation.Events: typed events delivered on the publisher's
// thread, the UI thread or a background thread. Only DefaultDispatcher touches WPF, so the
// publisher-thread path runs without the WPF assemblies.
using System;
using System.Threading;
using Microsoft.Practices.Composite.Events;

namespace Microsoft.Practices.Composite.Presentation.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public interface IDispatcherFacade
    {
        void BeginInvoke(Delegate method, object arg);
    }

    /// <summary>
    /// Posts to the running application's dispatcher, or calls inline when there is no application.
    /// </summary>
    public class DefaultDispatcher : IDispatcherFacade
    {
        public void BeginInvoke(Delegate method, object arg)
        {
            var application = System.Windows.Application.Current;
            if (application != null)
                application.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, method, arg);
            else
                method.DynamicInvoke(arg);
        }
    }

    public class DispatcherEventSubscription<TPayload> : EventSubscription<TPayload>
    {
        private readonly IDispatcherFacade dispatcher;

        public DispatcherEventSubscription(IDelegateReference actionReference, IDelegateReference filterReference, IDispatcherFacade dispatcher)
            : base(actionReference, filterReference)
        {
            this.dispatcher = dispatcher;
        }

        public override void InvokeAction(Action<TPayload> action, TPayload argument)
        {
            dispatcher.BeginInvoke(action, argument);
        }
    }

    public class BackgroundEventSubscription<TPayload> : EventSubscription<TPayload>
    {
        public BackgroundEventSubscription(IDelegateReference actionReference, IDelegateReference filterReference)
            : base(actionReference, filterReference)
        {
        }

        public override void InvokeAction(Action<TPayload> action, TPayload argument)
        {
            ThreadPool.QueueUserWorkItem(_ => action(argument));
        }
    }

    public class CompositePresentationEvent<TPayload> : EventBase
    {
        private IDispatcherFacade uiDispatcher;

        private IDispatcherFacade UIDispatcher
        {
            get { return uiDispatcher ?? (uiDispatcher = new DefaultDispatcher()); }
        }

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            var actionReference = new DelegateReference(action, keepSubscriberReferenceAlive);
            var filterReference = filter != null
                ? new DelegateReference(filter, keepSubscriberReferenceAlive)
                : new DelegateReference(new Predicate<TPayload>(_ => true), true);
            EventSubscription<TPayload> subscription;
            switch (threadOption)
            {
                case ThreadOption.UIThread:
                    subscription = new DispatcherEventSubscription<TPayload>(actionReference, filterReference, UIDispatcher);
                    break;
                case ThreadOption.BackgroundThread:
                    subscription = new BackgroundEventSubscription<TPayload>(actionReference, filterReference);
                    break;
                default:
                    subscription = new EventSubscription<TPayload>(actionReference, filterReference);
                    break;
            }
            return InternalSubscribe(subscription);
        }

        public virtual void Publish(TPayload payload)
        {
            InternalPublish(payload);
        }
    }
}
