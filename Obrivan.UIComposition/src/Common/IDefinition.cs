/*
 * Declares a metadata owner that reports whether it carries only metadata.
 */
namespace Obrivan.UIComposition.Common
{
    public interface IDefinition : IMetadataOwner
    {
        bool MetadataOnly { get; }
    }
}
