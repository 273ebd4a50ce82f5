/*
 * Makes an owner redraw itself whenever a TSelection resolved from the container publishes.
 * Registration first drops any earlier subscription, then stores the owner and subscribes on the
 * UI thread. The subscription token it keeps is what Overridden uses to unsubscribe.
 */
using System.Windows;
using System;
using Unity;
using Microsoft.Practices.Composite.Events;
using Obrivan.CAL.Selection;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Presentation.Events;

namespace Obrivan.UIComposition.Common
{
    public class AutoInvalidateOnSelectionInterface<TSelection> : IDefinitionMetadata, ICloneable
        where TSelection : ISelection
    {
        /// <summary>
        /// Null until the first registration; it identifies the live subscription on the selection.
        /// </summary>
        SubscriptionToken token;

        public virtual void Overridden(IUnityContainer container, Object oldOwner)
        {
            container.AssertParameterNotNull("container"); 
            // A null token means nothing was subscribed yet, so there is nothing to remove.
            if (token == null)
                return;
            container.Resolve<TSelection>().Unsubscribe(token);
        }

        public virtual void OwnerRegistered(IUnityContainer container, Object newOwner)
        {
            container.AssertParameterNotNull("container");

            // Dropping the previous subscription first keeps a re-registered instance from
            // invalidating through two subscriptions.
            Overridden(container, newOwner);
            
            TSelection selection = container.Resolve<TSelection>();            
            Owner = newOwner;
            // The owner is read and cast each time the selection fires, not at registration; the
            // third argument is false here, where CommandEventListener passes true.
            token = selection.Subscribe(s => ((IInvalidateableObject)Owner).Invalidate(), ThreadOption.UIThread, false);
        }

        protected object Owner { get; set; }

        #region IDefinitionMetadata Members


        public object Clone()
        {
            return this.CloneByProperties();
        }

        public bool IsContainerSupported(object container)
        {
            return true;
        }
        public bool SupportsMultiple
        {
            get { return true; }
        }

        #endregion
    }
}
