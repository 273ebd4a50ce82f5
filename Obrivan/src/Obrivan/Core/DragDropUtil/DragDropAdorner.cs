/*
 * An adorner that draws one supplied element over the adorned element, at that element's top-left
 * corner and its own desired size. A null element makes the adorner draw nothing.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Obrivan.Core.DragDropUtil
{
    public class DragDropAdorner : Adorner
    {
        private readonly UIElement adorningElement;

        public DragDropAdorner(UIElement textBox, UIElement adorningElement)
            : base(textBox)
        {
            this.adorningElement = adorningElement;

            if (adorningElement != null)
            {
                // Registering the element as a visual child is needed for it to be rendered and
                // hit-tested as part of the adorner layer.
                AddVisualChild(adorningElement);
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (adorningElement != null)
            {
                // Places the child at the origin at its desired size, whatever space the adorner
                // is given.
                adorningElement.Arrange(new Rect(new Point(), adorningElement.DesiredSize));
            }

            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index == 0 && adorningElement != null)
            {
                return adorningElement;
            }

            return base.GetVisualChild(index);
        }

        protected override int VisualChildrenCount
        {
            get
            {
                // Must match GetVisualChild, which returns the element only at index 0.
                return adorningElement == null ? 0 : 1;
            }
        }
    }
}
