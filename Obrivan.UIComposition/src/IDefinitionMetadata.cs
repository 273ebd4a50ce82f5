/*
 * Metadata carried by a definition owner that can be cloned, is told when its owner is registered
 * or overridden in a container, and says which owners it accepts.
 */
using System;

using Unity;

namespace Obrivan.UIComposition
{
    public interface IDefinitionMetadata : ICloneable
    {
        bool SupportsMultiple { get; }

        void OwnerRegistered(IUnityContainer container, object newOwner);

        void Overridden(IUnityContainer container, object oldOwner);

        bool IsContainerSupported(object container);
    }
}
