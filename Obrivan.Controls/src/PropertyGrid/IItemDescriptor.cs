namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// Describes a row independently of the objects shown; gives the row's adapter for a given
    /// object adapter.
    /// </summary>
    public interface IItemDescriptor
    {
        string Name { get; }

        object TemplateKey { get; }

        object StyleKey { get; }

        /// <summary>
        /// The display mode the descriptor was built for ("A..." for alphabetic, else by category).
        /// </summary>
        string DisplayMode { get; }

        IItemAdapter GetItemAdapter(IObjectAdapter objectAdapter);
    }
}
