using System.Windows;

namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// A row adapter that brings its own template; it wins over the mode's templates.
    /// </summary>
    public interface IDataTemplateProvider
    {
        DataTemplate DataTemplate { get; }
    }
}
