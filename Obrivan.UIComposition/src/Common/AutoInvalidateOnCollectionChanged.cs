/*
 * Makes an owner redraw itself whenever a collection it watches changes. When the owner is
 * registered, it stores the owner and resolves TOwner from the container. The Property delegate
 * picks a collection from that resolved object, and a CollectionChanged handler is attached to it.
 * The handler calls Invalidate on the stored owner. Overridden resolves TOwner again and detaches
 * the same handler.
 */
using System.Windows;
using System;
using Unity;
using System.Collections.Specialized;
using System.Linq.Expressions;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Common
{
    public class AutoInvalidateOnCollectionChanged<TOwner, TPropertyType> : IDefinitionMetadata, ICloneable
        where TPropertyType : INotifyCollectionChanged
    {
        public AutoInvalidateOnCollectionChanged() 
        {
        }

        public AutoInvalidateOnCollectionChanged(Func<TOwner, TPropertyType> prop)
        {
            Property = prop;
        }

        public Func<TOwner, TPropertyType> Property
        {
            get;
            set;
        }

        #region IDefinitionMetadata Members

        public bool SupportsMultiple
        {
            get { return true; }
        }

        
        public void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            container.AssertParameterNotNull("container");            
            // The `as` cast leaves Owner null when newOwner does not implement
            // IInvalidateableObject; IsContainerSupported reports exactly that case as
            // unsupported.
            Owner = newOwner as IInvalidateableObject;
            // Property must be set first, since the parameterless constructor leaves it null.
            Property(container.Resolve<TOwner>()).CollectionChanged += AutoInvalidateOnCollectionChanged_CollectionChanged;
        }

        void AutoInvalidateOnCollectionChanged_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {            
            // Every kind of change (add, remove, replace, reset) invalidates the owner; sender and
            // arguments are ignored.
            Owner.Invalidate();            
        }

        public void Overridden(IUnityContainer container, Object oldOwner)
        {
            container.AssertParameterNotNull("container");
            // Detaching only takes effect if the container resolves the same TOwner instance, and
            // Property returns the same collection, as at registration.
            Property(container.Resolve<TOwner>()).CollectionChanged -= AutoInvalidateOnCollectionChanged_CollectionChanged;
        }

        public bool IsContainerSupported(object container)
        {
            return container is IInvalidateableObject;
        }
        public IInvalidateableObject Owner { get; set; }

        public object Clone()
        {
            return this.CloneByProperties();
        }        

        #endregion
    }
}
