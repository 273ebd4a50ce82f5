/*
 * Adapts a ListBox for drag and drop by asking UIUtils.GetParent for the ListBoxItem or
 * ScrollViewer ancestor of an event's original source, with the ListBox passed along.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obrivan.Core.DragDropUtil
{
    public class ListBoxDragDropAdapter : UIElementAdapter
    {
        private readonly ListBox listBox;

        public ListBoxDragDropAdapter(ListBox listBox)
            : base(listBox)
        {
            this.listBox = listBox;
        }

        public override FrameworkElement GetDataItemFromControl(object originalSource)
        {
            // The as cast turns any result that isn't a ListBoxItem into null, which callers treat
            // as no item under the pointer.
            return UIUtils.GetParent(originalSource as DependencyObject, listBox, typeof(ListBoxItem)) as ListBoxItem;
        }

        public override ScrollViewer GetScrollViewer(DragEventArgs e)
        {
            e = e.AssertParameterNotNull("e");
            var parent = UIUtils.GetParent(e.OriginalSource as DependencyObject, listBox, typeof(ScrollViewer));
            return parent as ScrollViewer;
        }
    }
}
