/*
 * Chooses the DataTemplate and the container Style for IItemAdapter items from the
 * PropertyGridView's selected mode. If that mode is null or yields nothing, it falls back to the
 * first mode with a null or empty ModeName. Every selection for an adapter also hooks the
 * container through DataTypeChnagedHelper, so a later data type change runs the selection again.
 * The nested StyleSelector forwards to SelectControlStyle, so container styles follow the same
 * rules as templates. Items that are not adapters get null.
 */
namespace Obrivan.Controls.PropertyGrid
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    public class PropertyTemplateSelector : DataTemplateSelector
    {
        public PropertyTemplateSelector(PropertyGridView pgv)
        {
            this.parent = pgv;
            // One forwarding style selector is created per instance and refers back to this
            // instance.
            this.StyleSelector = new PropertyItemContainerStyleSelector(this);
        }
        private readonly PropertyGridView parent;

        internal class PropertyItemContainerStyleSelector : StyleSelector
        {
            public PropertyItemContainerStyleSelector(PropertyTemplateSelector parent)
            {
                this.parent = parent;
            }
            private readonly PropertyTemplateSelector parent;
            public override Style SelectStyle(object item, DependencyObject container)
            {
                return parent.SelectControlStyle(item, container);
            }
        }
        /// <summary>
        /// For example, if the selected mode's GetControlStyle returns null, the unnamed mode is
        /// asked instead. If there is no such mode, null is returned, but the container is still
        /// hooked.
        /// </summary>
        public Style SelectControlStyle(object item, DependencyObject container)
        {
            if (item is IItemAdapter)
            {
                PropertyGridMode mode = parent.SelectedMode;
                Style currentModeStyle = null;
                if (mode != null)
                {
                    currentModeStyle = mode.GetControlStyle(item as IItemAdapter);
                }
                if (currentModeStyle == null)
                {
                    // Only the first mode with a null or empty name is used, even if there are
                    // several.
                    var defaultMode = parent.Modes.FirstOrDefault((PropertyGridMode a) => string.IsNullOrEmpty(a.ModeName));
                    if (defaultMode != null)
                    {
                        currentModeStyle = defaultMode.GetControlStyle(item as IItemAdapter);
                    }
                }
                // Hooks the container so a later data type change re-runs this selection; it is a
                // no-op if the container's helper is already for this item.
                DataTypeChnagedHelper.CreateIfNeeded(item, container as FrameworkElement);
                return currentModeStyle;
            }
            // Non-adapter items get no style and no helper.
            return null;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is IItemAdapter)
            {
                PropertyGridMode mode = parent.SelectedMode;
                DataTemplate currentModeTemplate = null;
                if (mode != null)
                {
                    currentModeTemplate = mode.GetDataTemplate(item as IItemAdapter);
                }
                if (currentModeTemplate == null)
                {
                    var defaultMode = parent.Modes.FirstOrDefault((PropertyGridMode a) => string.IsNullOrEmpty(a.ModeName));
                    if (defaultMode != null)
                    {
                        currentModeTemplate = defaultMode.GetDataTemplate(item as IItemAdapter);
                    }
                }
                // The hook is made even when no template was found, so a type change can still
                // produce one later.
                DataTypeChnagedHelper.CreateIfNeeded(item, container as FrameworkElement);

                return currentModeTemplate;
            }
            return null;
        }

        public StyleSelector StyleSelector { get; private set; }
    }
}
