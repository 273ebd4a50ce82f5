namespace Obrivan.UIComposition.Config
{
    /// <summary>
    /// The view of the default configuration screen (DefaultConfigDefinition), resolved from the
    /// container the application registers it in.
    /// </summary>
    public interface IDefaultConfigView
    {
    }
}
