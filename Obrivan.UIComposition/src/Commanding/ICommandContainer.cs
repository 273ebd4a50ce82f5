namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// Marks a class or interface whose IManagedCommand properties are the commands registered
    /// with the UICommandManager.
    /// </summary>
    public interface ICommandContainer
    {
    }
}
