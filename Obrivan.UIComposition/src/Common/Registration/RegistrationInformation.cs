using System;
using System.Collections.Generic;
using Unity;

namespace Obrivan.UIComposition.Common.Registration
{
    /// <summary>
    /// Metadata the UI configurator keeps on a definition owner: how many times the owner has been
    /// registered within each enclosing registration scope.
    /// </summary>
    public class RegistrationInformation : IDefinitionMetadata
    {
        private Dictionary<object, int> registrationCounts = new Dictionary<object, int>();

        /// <summary>
        /// Counts one more registration under scope and returns the count it had before, so a first
        /// registration returns 0.
        /// </summary>
        public int IncrementRegistrationCount(object scope)
        {
            int count;
            registrationCounts.TryGetValue(scope, out count);
            registrationCounts[scope] = count + 1;
            return count;
        }

        /// <summary>
        /// Counts one registration less under scope and returns the count left, so the last
        /// unregistration returns 0.
        /// </summary>
        public int DecrementRegistrationCount(object scope)
        {
            int count;
            registrationCounts.TryGetValue(scope, out count);
            count = count - 1;
            registrationCounts[scope] = count;
            return count;
        }

        public bool SupportsMultiple
        {
            get { return false; }
        }

        public void OwnerRegistered(IUnityContainer container, object newOwner)
        {
        }

        public void Overridden(IUnityContainer container, object oldOwner)
        {
        }

        public bool IsContainerSupported(object container)
        {
            return container is IMetadataOwner;
        }

        public object Clone()
        {
            return new RegistrationInformation { registrationCounts = new Dictionary<object, int>(registrationCounts) };
        }
    }
}
