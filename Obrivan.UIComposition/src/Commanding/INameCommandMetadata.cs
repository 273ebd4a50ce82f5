/*
 * Declares command metadata that carries a single readable and writable Name.
 */
namespace Obrivan.UIComposition.Commanding
{
    public interface INameCommandMetadata
    {
        string Name { get; set; }
    }
}
