/*
 * Exposes the settable metadata collection that a definition carries.
 */
namespace Obrivan.UIComposition
{
    public interface IMetadataOwner
    {
        MetadataCollection Metadata { get; set; }
    }
}
