/*
 * Obsolete metadata that only carries an IsInhibited flag for its owner. Both lifecycle callbacks
 * do nothing, it accepts any container, and it reports that it does not support multiple
 * instances.
 */
using System.Windows;
using System;
using Unity;
using Microsoft.Practices.Composite.Events;
using Obrivan.CAL.Selection;

namespace Obrivan.UIComposition.Common
{
    [Obsolete("Registration inhibitor has been superseeded by features")]
    public class RegistrationInhibitor : IDefinitionMetadata, ICloneable        
    {
        #region IDefinitionMetadata Members

        public bool SupportsMultiple
        {
            // False, unlike the listener metadata in this namespace, which return true.
            get { return false; }
        }

        public bool IsInhibited
        {
            get;
            set;
        }

        public void OwnerRegistered(IUnityContainer container, object newOwner)
        {
        }

        public void Overridden(IUnityContainer container, Object oldOwner)
        {
        }

        public bool IsContainerSupported(object container)
        {
            return true;
        }

        public object Clone()
        {
            // The clone is built by hand and copies IsInhibited, the only state.
            return new RegistrationInhibitor()
                {
                    IsInhibited=IsInhibited
                };
        }

        #endregion
    }
}
