/*
 * Node of the property grid tree that shows a header and creates PropertyGridItem containers for
 * its children. A PropertyTemplateSelector flows down the tree. It is handed straight to generated
 * containers, or copied from the nearest PropertyGridItem ancestor when the visual parent changes.
 * The selector supplies both the header templates and the child container styles.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Core;
using Obrivan.Dependency;
using Obrivan.Utils;
using System.ComponentModel;

namespace Obrivan.Controls.PropertyGrid
{
    public class PropertyGridItem : HeaderedItemsControl
    {
        private PropertyTemplateSelector propertyTemplateSelector;
        

        static PropertyGridItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGridItem), new FrameworkPropertyMetadata(typeof(PropertyGridItem)));
        }

        public PropertyGridItem()
        {
            IsTabStop = false;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // Each child container gets this item's selector when it is created, so the selector
            // reaches every level of the tree.
            return new PropertyGridItem { PropertyTemplateSelector = PropertyTemplateSelector };
        }

        /// <summary>
        /// The value must not be null, because its StyleSelector is read to set the container style
        /// selector.
        /// </summary>
        public PropertyTemplateSelector PropertyTemplateSelector
        {
            get { return propertyTemplateSelector; }
            set
            {
                propertyTemplateSelector = value;
                HeaderTemplateSelector = value;
                ItemContainerStyleSelector = value.StyleSelector;
            }
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            if (PropertyTemplateSelector == null)
            {
                // Searches upward from the logical Parent for a PropertyGridItem, and the message
                // goes to SafeCast for the case where none is found.
                var parent = UIUtils.GetParent(Parent, null, typeof(PropertyGridItem)).SafeCast<PropertyGridItem>("PropertyGridItem must have a visual parent of type PropertyGridItem");
                PropertyTemplateSelector = parent.PropertyTemplateSelector;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
           if (e.Property == DataContextProperty)
           {
               if (e.NewValue != null)
               {
                   var adapter = e.NewValue as IItemAdapter;
                   if (adapter == null)
                   {
                       if (DesignerProperties.GetIsInDesignMode(this))
                           return;

                       return;
                   }
                   // Only the item named ROOT chooses its own Style, asking the selector for one
                   // that matches its adapter and assigning it only if it differs.
                   if (Name == "ROOT")
                   {

                       var style = PropertyTemplateSelector.SelectControlStyle(DataContext, this);
                       if (style != null && Style != style)
                           Style = style;
                   }
               }
           }

           base.OnPropertyChanged(e);
        }
    }
}
