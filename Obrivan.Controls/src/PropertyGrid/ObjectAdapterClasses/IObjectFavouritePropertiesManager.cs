namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// Marks a manager of favourite properties; the grid works with ObjectFavouritePropertiesManager.
    /// </summary>
    public interface IObjectFavouritePropertiesManager
    {
    }
}
