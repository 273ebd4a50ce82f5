namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// A row whose value is read from the objects; the object adapter makes it read the value again.
    /// </summary>
    public interface IValueDependantAdapter
    {
        void InvalidateValue();
    }
}
