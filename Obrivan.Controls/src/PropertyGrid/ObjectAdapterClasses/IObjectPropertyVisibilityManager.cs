namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// Decides per row whether it is shown and whether it is read-only.
    /// </summary>
    public interface IObjectPropertyVisibilityManager
    {
        bool GetVisibility(ObjectItemAdapterBase adapter);

        bool GetIsReadOnly(ObjectItemAdapterBase adapter);
    }
}
