using System.Windows;
using System.Windows.Controls;

namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// The property grid control: the display modes it offers and the one in use, which
    /// PropertyTemplateSelector reads to pick templates and styles.
    /// </summary>
    public class PropertyGridView : Control
    {
        public static readonly DependencyProperty SelectedModeProperty =
            DependencyProperty.Register("SelectedMode", typeof(PropertyGridMode), typeof(PropertyGridView), new PropertyMetadata(null));

        public PropertyGridView()
        {
            Modes = new PropertyGridModeCollection();
        }

        public PropertyGridModeCollection Modes { get; private set; }

        public PropertyGridMode SelectedMode
        {
            get { return (PropertyGridMode)GetValue(SelectedModeProperty); }
            set { SetValue(SelectedModeProperty, value); }
        }
    }
}
