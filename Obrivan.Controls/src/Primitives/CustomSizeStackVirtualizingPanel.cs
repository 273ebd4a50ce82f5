/*
 * Lays out a horizontal or vertical stack of item containers, realizing only the items that fall
 * inside the viewport, with the scroll offset measured in the items' own LogicalSize units instead
 * of pixels. MeasureOverride adds up the LogicalSize of every item in ItemsSource to find where
 * the offset lands. It generates containers from the first item under the cursor until their
 * measured pixel size fills the viewport, and from those pixels it estimates the extent. Children
 * left unused by a pass are flagged through SkipedInfo: ArrangeOverride moves them off-screen and
 * Cleanup recycles them once they pile up. The IScrollInfo setters clamp the offset and request a
 * new measure, which starts the cycle again.
 */
namespace Obrivan.Controls.Primitives
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;

    using Utils;

    public class CustomSizeStackVirtualizingPanel : VirtualizingPanel, IScrollInfo
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(
                "Orientation",
                typeof(Orientation),
                typeof(CustomSizeStackVirtualizingPanel),

                new UIPropertyMetadata(Orientation.Vertical));

        public Orientation Orientation
        {
            get
            {
                return (Orientation)this.GetValue(OrientationProperty);
            }

            set
            {
                this.SetValue(OrientationProperty, value);
            }
        }

        /// <summary>
        /// Containers realized by the latest measure pass, in stacking order; ArrangeOverride
        /// places exactly these.
        /// </summary>
        private readonly List<UIElement> visibleChildren = new List<UIElement>();

        protected override Size MeasureOverride(Size availableSize)
        {
            var itemsControl = ItemsControl.GetItemsOwner(this);
            // Every item in ItemsSource must implement ICustomSizeDataItem, because the Cast below
            // throws on any item that does not.
            if (itemsControl.ItemsSource == null)
            {
                return new Size(0, 0);
            }

            var isHorizontal = this.Orientation == Orientation.Horizontal;
            var stackDesiredSize = new Size(0, 0);

            // Making the stacking axis infinite lets each child report its natural length along
            // it, while the cross axis stays limited by the available size.
            var layoutSlotSize = availableSize;
            if (isHorizontal)
            {
                layoutSlotSize.Width = double.PositiveInfinity;
            }
            else
            {
                layoutSlotSize.Height = double.PositiveInfinity;
            }

            var itemGenerator = this.ItemContainerGenerator;

            // An infinite available size falls back to the panel's explicit Height or Width, and
            // to 0 if that is unset (NaN).
            var infinityCastFunction = new System.Func<double, double, double>(
                (val1, val2) => double.IsPositiveInfinity(val1)
                                     ? double.IsNaN(val2) ? 0 : val2
                                     : val1);
            this.ViewportHeight = infinityCastFunction(availableSize.Height, this.Height);
            this.ViewportWidth = infinityCastFunction(availableSize.Width, this.Width);

            this.visibleChildren.Clear();
            // Every existing child starts the pass marked as skipped; MeasureChild clears the mark
            // on those reused, so whatever is still marked afterwards is off-screen.
            foreach (DependencyObject child in this.InternalChildren)
            {
                SkipedInfo.SetIsSkiped(child, true);
            }

            System.IDisposable itemPos = null;
            this.totalSize = 0;
            double realizedSize = 0;
            var cumulativeOffset = 0.0;
            double itemCursor = isHorizontal ? this.HorizontalOffset : this.VerticalOffset;
            var isFirstCell = true;

            // Stops realization once the realized pixels, minus the part of the first item
            // scrolled out of view, exceed the viewport. After that stackDesiredSize stops
            // growing, so all later items are skipped too and the realized range stays contiguous.
            System.Func<bool> checkLowerCursorBound = !isHorizontal ?
                               new System.Func<bool>(() => (stackDesiredSize.Height - this.firstItemPixelOffset) > this.ViewportHeight) :
                               new System.Func<bool>(() => (stackDesiredSize.Width - this.firstItemPixelOffset) > this.ViewportWidth);
            try
            {
                var itemIndex = -1;
                foreach (var child in itemsControl.ItemsSource.Cast<ICustomSizeDataItem>())
                {
                    // Until the generator is started, this tracks the logical start of the current
                    // item, so it ends up holding the start of the first realized item.
                    if (itemPos == null)
                    {
                        cumulativeOffset = this.totalSize;
                    }

                    // The loop runs over all items, including skipped ones, so totalSize becomes
                    // the full logical length used for the extent.
                    this.totalSize += child.LogicalSize;
                    itemIndex += 1;
                    // Skips items that end before the cursor; an item ending exactly at the cursor
                    // is still realized.
                    if (itemCursor > this.totalSize)
                    {
                        continue;
                    }

                    if (checkLowerCursorBound())
                    {
                        continue;
                    }

                    if (itemPos == null)
                    {
                        // The generator is started once, at the first visible item, and then moves
                        // forward one item per GenerateNext; the finally block disposes it to end
                        // the generation batch.
                        var startPos = itemGenerator.GeneratorPositionFromIndex(itemIndex);
                        itemPos = itemGenerator.StartAt(startPos, GeneratorDirection.Forward, true);
                    }

                    realizedSize += child.LogicalSize;
                    var element = itemGenerator.GenerateNext(out var isItemNewlyRealized) as FrameworkElement;
                    if (element == null)
                    {
                        break;
                    }

                    this.visibleChildren.Add(element);
                    stackDesiredSize = this.MeasureChild(
                        element,
                        isItemNewlyRealized,
                        itemGenerator,
                        layoutSlotSize,
                        stackDesiredSize);

                    if (isFirstCell)
                    {
                        isFirstCell = false;
                        // Converts the cursor's logical position inside the first item into
                        // pixels. Example: the item spans logical 10 to 14 (LogicalSize 4), the
                        // cursor is 12 and the item is 40px tall, so (12 - 10) * 40 / 4 = 20px is
                        // hidden above the top.
                        this.firstItemPixelOffset =
                            ((itemCursor - cumulativeOffset) *
                                (isHorizontal ? element.DesiredSize.Width : element.DesiredSize.Height)) /
                                child.LogicalSize;
                    }
                }
            }
            finally
            {
                itemPos?.Dispose();
            }

            // Pixels per logical unit over the realized items, scaled up by 5%; when nothing was
            // realized the division is meaningless, so the previous pass's value is reused.
            var avgUnitSize = 1.05 *
                              (isHorizontal ? stackDesiredSize.Width : stackDesiredSize.Height) /
                              realizedSize;
            if (realizedSize == 0)
            {
                avgUnitSize = this.lastAvgLogicalUnitSize;
            }

            this.CanHorizontallyScroll = isHorizontal;
            this.CanVerticallyScroll = !isHorizontal;

            this.lastAvgLogicalUnitSize = avgUnitSize;

            // Example for a vertical stack: ViewportHeight 300, totalSize 100, avgUnitSize 3 gives
            // 300 + (100 - 100 / 3), about 266.7, rounded to 267. The result is rounded and never
            // negative.
            this.ExtentHeight = isHorizontal
                                    ? stackDesiredSize.Height
                                    : this.ViewportHeight + (this.totalSize - (this.ViewportHeight / avgUnitSize));
            this.ExtentHeight = System.Math.Max(0, System.Math.Round(this.ExtentHeight));
            this.ExtentWidth = !isHorizontal
                                    ? stackDesiredSize.Width
                                    : this.ViewportWidth + (this.totalSize - (this.ViewportWidth / avgUnitSize));
            this.ExtentWidth = System.Math.Max(0, System.Math.Round(this.ExtentWidth));

            this.Cleanup();

            // If the items shrank so the extent no longer reaches the current offset, scrolling
            // returns to the start.
            if (!isHorizontal && this.ExtentHeight < this.VerticalOffset)
            {
                this.SetVerticalOffset(0);
            }

            if (isHorizontal && this.ExtentWidth < this.HorizontalOffset)
            {
                this.SetHorizontalOffset(0);
            }

            this.InvalidateScrollInfo();
            return stackDesiredSize;
        }

        /// <summary>
        /// Adds a container to the panel, prepares and measures it only when it is new or was
        /// removed by Cleanup; a reused container keeps its previous DesiredSize without being
        /// measured again. The returned size adds up along the stacking axis and takes the maximum
        /// across it, e.g. vertical children 100x20 and 80x30 give 100x50.
        /// </summary>
        protected Size MeasureChild(
            FrameworkElement child,
            bool newlyRealized,
            IItemContainerGenerator generator,
            Size layoutSlotSize,
            Size currentSize)
        {
            generator.AssertParameterNotNull("generator");
            child.AssertParameterNotNull("child");

            var isHorizontal = this.Orientation == Orientation.Horizontal;

            if (newlyRealized || SkipedInfo.GetIsRemoved(child))
            {
                this.AddInternalChild(child);
                generator.PrepareItemContainer(child);
                child.Measure(layoutSlotSize);
                SkipedInfo.SetIsRemoved(child, false);
            }

            SkipedInfo.SetIsSkiped(child, false);
            // Clearing IsHidden makes ArrangeOverride hide this child again if it is skipped in a
            // later pass.
            SkipedInfo.SetIsHidden(child, false);

            var childMeasure = child.DesiredSize;
            currentSize.Width = isHorizontal
                                    ? currentSize.Width + childMeasure.Width
                                    : System.Math.Max(currentSize.Width, childMeasure.Width);
            currentSize.Height = !isHorizontal
                                     ? currentSize.Height + childMeasure.Height
                                     : System.Math.Max(currentSize.Height, childMeasure.Height);

            return currentSize;
        }

        public void Cleanup()
        {
            // Recycling only happens once the panel holds at least five times as many children as
            // are visible, e.g. 50 children with 10 visible.
            if (this.InternalChildren.Count < this.visibleChildren.Count * 5)
            {
                return;
            }

            var iGenerator = (IRecyclingItemContainerGenerator)this.ItemContainerGenerator;
            try
            {
                // Walking backwards keeps the indices of children not yet visited valid while
                // entries are removed.
                for (var i = this.InternalChildren.Count - 1; i >= 0; i--)
                {
                    var child = this.InternalChildren[i];
                    if (!SkipedInfo.GetIsSkiped(child))
                    {
                        continue;
                    }

                    this.RemoveInternalChildRange(i, 1);
                    var itemIndex = ((ItemContainerGenerator)this.ItemContainerGenerator).IndexFromContainer(child);
                    var pos = iGenerator.GeneratorPositionFromIndex(itemIndex);

                    try
                    {
                        // A failed recycle of one container is ignored; it is still marked removed
                        // so MeasureChild adds it back if the generator returns it again.
                        iGenerator.Recycle(pos, 1);
                    }
                    catch
                    {
                    }

                    SkipedInfo.SetIsRemoved(child, true);
                }
            }
            catch
            {
                // If anything else fails, all containers are dropped and a new measure rebuilds
                // the visible set from scratch.
                iGenerator.RemoveAll();
                this.InvalidateMeasure();
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var isHorizontal = this.Orientation == Orientation.Horizontal;
                
                //skipped elements to bottom
            var nulledRect = new Rect(-1000, 1000, 0, 0);

            var childCount = this.InternalChildren.Count;
            for (var i = 0; i < childCount; i++)
            {
                var child = this.InternalChildren[i];
                // Each skipped child is arranged off-screen only once; IsHidden prevents repeating
                // that on every arrange pass.
                if (!SkipedInfo.GetIsSkiped(child) || SkipedInfo.GetIsHidden(child))
                {
                    continue;
                }

                SkipedInfo.SetIsHidden(child, true);
                child.Arrange(nulledRect);
            }

            // Children are stacked from a negative start so the first item is shifted by the
            // fraction already scrolled past; across the stack each child gets at least the full
            // final size.
            var startPos = -this.firstItemPixelOffset;
            foreach (var child in this.visibleChildren)
            {
                var rc = default(Rect);
                if (isHorizontal)
                {
                    rc.X = startPos;

                    startPos += child.DesiredSize.Width;
                    rc.Width = child.DesiredSize.Width;
                    rc.Height = System.Math.Max(finalSize.Height, child.DesiredSize.Height);
                }
                else
                {
                    rc.Y = startPos;

                    startPos += child.DesiredSize.Height;
                    rc.Height = child.DesiredSize.Height;
                    rc.Width = System.Math.Max(finalSize.Width, child.DesiredSize.Width);
                }

                child.Arrange(rc);
            }

            this.InvalidateScrollInfo();

            return finalSize;
        }

        protected void InvalidateScrollInfo()
        {
            this.ScrollOwner?.InvalidateScrollInfo();
        }

        #region IScrollInfo implementation

        #region Additional Fileds

        private const double LineOffset = 5;
        private const double UnitOffset = 5;
        private const double MouseWheelOffset = 5;
        private const double PageOffset = 5;

        /// <summary>
        /// Pixels of the first realized item that lie before the viewport; set in MeasureOverride
        /// and consumed by ArrangeOverride.
        /// </summary>
        private double firstItemPixelOffset;
        /// <summary>
        /// Sum of LogicalSize over all items, in the same units as the scroll offsets.
        /// </summary>
        private double totalSize;
        /// <summary>
        /// Pixels-per-logical-unit estimate kept for passes that realize no items.
        /// </summary>
        private double lastAvgLogicalUnitSize;

        #endregion

        public bool CanHorizontallyScroll { get; set; }

        public bool CanVerticallyScroll { get; set; }

        public ScrollViewer ScrollOwner { get; set; }

        public double ExtentHeight { get; protected set; }

        public double ExtentWidth { get; protected set; }

        public double HorizontalOffset { get; protected set; }

        public void SetHorizontalOffset(double offset)
        {
            // Clamps to the range 0 to ExtentWidth - ViewportWidth, and forces 0 when the content
            // fits, e.g. extent 500, viewport 200 and a request of 350 give 300.
            if (offset < 0 || this.ViewportWidth >= this.ExtentWidth)
            {
                offset = 0;
            }
            else
            {
                if (offset >= this.ExtentWidth - this.ViewportWidth)
                {
                    offset = this.ExtentWidth - this.ViewportWidth;
                }
            }

            this.HorizontalOffset = offset;

            // Offsets drive which items are realized, so a new measure pass is needed to show the
            // new position.
            this.InvalidateMeasure();
            this.InvalidateScrollInfo();
        }

        public void SetVerticalOffset(double offset)
        {
            if (offset < 0 || this.ViewportHeight >= this.ExtentHeight)
            {
                offset = 0;
            }
            else
            {
                if (offset >= this.ExtentHeight - this.ViewportHeight)
                {
                    offset = this.ExtentHeight - this.ViewportHeight;
                }
            }

            this.VerticalOffset = offset;

            this.InvalidateMeasure();
            this.InvalidateScrollInfo();
        }

        public double VerticalOffset { get; protected set; }

        public double ViewportHeight { get; protected set; }

        public double ViewportWidth { get; protected set; }

        /// <summary>
        /// Every line, page and mouse-wheel step moves the offset by 25 logical units, clamped by
        /// the setters.
        /// </summary>
        public void LineDown()
        {
            this.SetVerticalOffset(this.VerticalOffset + 25);
        }

        public void LineUp()
        {
            this.SetVerticalOffset(this.VerticalOffset - 25);
        }

        public void LineLeft()
        {
            this.SetHorizontalOffset(this.HorizontalOffset - 25);
        }

        public void LineRight()
        {
            this.SetHorizontalOffset(this.HorizontalOffset + 25);
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            return rectangle;
        }

        public void MouseWheelDown()
        {
            this.SetVerticalOffset(this.VerticalOffset + 25);
        }

        public void MouseWheelUp()
        {
            this.SetVerticalOffset(this.VerticalOffset - 25);
        }

        public void MouseWheelLeft()
        {
            this.SetHorizontalOffset(this.HorizontalOffset - 25);
        }

        public void MouseWheelRight()
        {
            this.SetHorizontalOffset(this.HorizontalOffset + 25);
        }

        public void PageDown()
        {
            this.SetVerticalOffset(this.VerticalOffset + 25);
        }

        public void PageUp()
        {
            this.SetVerticalOffset(this.VerticalOffset - 25);
        }

        public void PageLeft()
        {
            this.SetHorizontalOffset(this.HorizontalOffset - 25);
        }

        public void PageRight()
        {
            this.SetHorizontalOffset(this.HorizontalOffset + 25);
        }
        #endregion
    }
}
