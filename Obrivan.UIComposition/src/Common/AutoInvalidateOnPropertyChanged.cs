/*
 * Makes an owner redraw itself when one named property of a container-resolved TOwner changes. On
 * registration it stores the owner and subscribes to PropertyChanged on the resolved TOwner
 * itself, not on the property value. Each notification is filtered by comparing its name with the
 * property named in the Property expression. Overridden resolves TOwner again and unsubscribes.
 */
using System.Windows;
using System;
using Unity;
using System.ComponentModel;
using System.Linq.Expressions;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Common
{
    public class AutoInvalidateOnPropertyChanged<TOwner, TPropertyType> : IDefinitionMetadata, ICloneable
        where TOwner : INotifyPropertyChanged
    {
        public AutoInvalidateOnPropertyChanged() 
        {
        }

        public AutoInvalidateOnPropertyChanged(Expression<Func<TOwner, TPropertyType>> prop)
        {
            Property = prop;
        }

        public Expression<Func<TOwner, TPropertyType>> Property
        {
            get;
            set;
        }

        #region IDefinitionMetadata Members

        public bool SupportsMultiple
        {
            get { return true; }
        }

        public IInvalidateableObject Owner { get; set; }

        public void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            container.AssertParameterNotNull("container");            
            // Owner stays null for an owner that is not IInvalidateableObject, the case
            // IsContainerSupported rejects.
            Owner = newOwner as IInvalidateableObject;
            // Every property change on TOwner reaches the handler, so the filtering happens there.
            container.Resolve<TOwner>().PropertyChanged += AutoInvalidateOnPropertyChanged_PropertyChanged;
        }

        void AutoInvalidateOnPropertyChanged_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The name is taken from the expression on each event: with Property set to `o =>
            // o.Title`, only a "Title" notification invalidates. A null or empty PropertyName does
            // not equal "Title", so it is ignored.
            if (e.PropertyName == ReflectionUtils.GetPropertyName(Property))
                Owner.Invalidate();            
        }

        public void Overridden(IUnityContainer container, Object oldOwner)
        {
            container.AssertParameterNotNull("container");
            // This removes the handler only if the container resolves the same TOwner instance as
            // at registration.
            container.Resolve<TOwner>().PropertyChanged -= AutoInvalidateOnPropertyChanged_PropertyChanged;
        }

        public bool IsContainerSupported(object container)
        {
            return container is IInvalidateableObject;
        }

        public object Clone()
        {
            return this.CloneByProperties();
        }

        #endregion
    }
}
