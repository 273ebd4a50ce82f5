namespace Obrivan.UIComposition.Paneling.Definitions
{
    /// <summary>
    /// Marks an extender object that extender definitions create for UI elements.
    /// </summary>
    public interface IUIExtender
    {
    }
}
