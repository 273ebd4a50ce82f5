namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// Stands for the objects shown by the grid (or by a sub-object row); item descriptors build
    /// their row adapters for it.
    /// </summary>
    public interface IObjectAdapter
    {
    }
}
