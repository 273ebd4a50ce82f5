namespace Obrivan.UIComposition
{
    /// <summary>
    /// Metadata that is copied from a command to the commands derived from it (aliases, wrappers).
    /// </summary>
    public interface IInheritableDefinitionMetadata : IDefinitionMetadata
    {
    }
}
