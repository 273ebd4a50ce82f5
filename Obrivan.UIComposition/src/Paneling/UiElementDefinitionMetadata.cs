/*
 * Base class for metadata attached to UI element definitions. It accepts only UIElementDefinition
 * owners, supplies empty registration, override and invalidation hooks for subclasses, and carries
 * a settable MetadataCollection, while subclasses decide multiplicity and cloning.
 */
using System;
using Unity;
using Obrivan.UIComposition.Common;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition.Paneling
{
	public abstract class UiElementDefinitionMetadata : IDefinitionMetadata, ICloneable, IInvalidateableObject
	{
        public abstract bool SupportsMultiple { get; }

        public abstract object Clone();

        public bool IsContainerSupported(object container)
        {
            // True for UIElementDefinition and any type derived from it.
            return container is UIElementDefinition;
        }

        public virtual void OwnerRegistered(IUnityContainer container, object newOwner)
        {
        }

        public virtual void Overridden(IUnityContainer container, object oldOwner)
        {
        }

        public MetadataCollection Metadata { get; set;}

        #region IInvalidateableObject Members

        public virtual void Invalidate()
        {
        }
        #endregion
    }
}
