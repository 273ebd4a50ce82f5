namespace Obrivan.UIComposition.Paneling.Definitions
{
    /// <summary>
    /// Marks a view its runtime info drops when the element is detached; it is created anew when
    /// shown again.
    /// </summary>
    public interface IDisposableView
    {
    }

    /// <summary>
    /// Marks a view model its runtime info drops when the element is detached; it is created anew
    /// when shown again.
    /// </summary>
    public interface IDisposableViewModel
    {
    }
}
