namespace Obrivan.Dependency
{
    /// <summary>
    /// Marks a metadata type of which a property may hold several values; other metadata types
    /// hold one value, the last set.
    /// </summary>
    public interface IMultiMetadata
    {
    }
}
