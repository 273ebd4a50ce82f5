/*
 * Base class for metadata that reacts to an event taken from the event aggregator in the
 * container. OwnerRegistered first calls Overridden to drop any previous subscription. It then
 * resolves the event and stores the owner. Finally it asks the subclass's Subscribe for a new
 * token. Overridden uses that token to unsubscribe from the same event type.
 */
using System.Reflection;
using System.Windows;
using System;
using Unity;
using Microsoft.Practices.Composite.Events;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Common
{
    public abstract class CommandEventListenerBase<TEvent> : IDefinitionMetadata, ICloneable
        where TEvent : EventBase
    {
        /// <summary>
        /// Null before the first registration; it holds the subscription that Overridden removes.
        /// </summary>
        SubscriptionToken token;
        public object Owner { get; private set; }
        public int DebuggerId { get; set; }

        public virtual void Overridden(IUnityContainer container, Object oldOwner)
        {
            container.AssertParameterNotNull("container"); 
            if (token == null)
                return;
            // The event is looked up again through GetEvent rather than cached, so unsubscribing
            // depends on the aggregator returning the same event object.
            container.Resolve<IEventAggregator>().GetEvent<TEvent>().Unsubscribe(token);
        }

        public virtual void OwnerRegistered(IUnityContainer container, Object newOwner)
        {
            container.AssertParameterNotNull("container");

            // newOwner is passed as the old owner, but the base Overridden does not read it.
            Overridden(container, newOwner);
            
            TEvent ev = container.Resolve<IEventAggregator>().GetEvent<TEvent>();            
            // Owner is assigned before Subscribe so subclass handlers reading Owner see the new
            // owner.
            Owner = newOwner;                        
            token = Subscribe(ev);
        }

        protected abstract SubscriptionToken Subscribe(TEvent ev);

        #region IDefinitionMetadata Members

        public abstract object Clone();

        public virtual bool SupportsMultiple
        {
            get { return true; }
        }

        public virtual bool IsContainerSupported(object container)
        {
            return true;
        }

        #endregion
    }
}
