/*
 * Scrolls its content by shifting it with a TranslateTransform instead of arranging it again, and
 * serves as the IScrollInfo for an owning ScrollViewer. Elements that implement IScrollInfo and
 * set the attached EnableScrollingScope property register with the nearest logical ScrollingScope
 * ancestor. That ancestor gives them its ScrollOwner and then passes its offsets and viewport size
 * to them whenever its scroll state is invalidated. The extent comes from LogicalWidth and
 * LogicalHeight when they are set, and otherwise from the content's desired size. Each offset
 * setter clamps into the range from zero to extent minus viewport, and a changed offset starts a
 * new measure, which clamps again and notifies the owner and children again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.Primitives
{
    public class ScrollingScope : ContentControl, IScrollInfo
    {
        /// <summary>
        /// Assigned to RenderTransform in the constructor. The offset setters write the negated
        /// offsets into it, so scrolling moves the rendered content without a new arrange.
        /// </summary>
        private TranslateTransform transform = new TranslateTransform();

        /// <summary>
        /// Setting this on an element that implements IScrollInfo links that element to the
        /// enclosing ScrollingScope. Only the change handler acts on it, while the getter and
        /// setter just store the value.
        /// </summary>
        public static readonly DependencyProperty EnableScrollingScopeProperty = DependencyProperty.RegisterAttached(
            "EnableScrollingScope", typeof(bool), typeof(ScrollingScope), new UIPropertyMetadata(false, OnEnableScrollingScopeChanged));

        public static bool GetEnableScrollingScope(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(EnableScrollingScopeProperty);
        }
        public static void SetEnableScrollingScope(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(EnableScrollingScopeProperty, value);
        }

        private static void OnEnableScrollingScopeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as IScrollInfo;
            if (element == null)
                return;

            // Searches the logical ancestors for a ScrollingScope, and registers nothing if none
            // is found. The Loaded and Unloaded handlers keep the registration in step as the
            // element leaves and re-enters the tree.
            var scrollScope = UIUtils.GetLogicalParent(d as FrameworkElement, null, typeof(ScrollingScope)) as ScrollingScope;
            if (scrollScope != null) {
                scrollScope.RegisterChildScrollInfo(element);

                (element as FrameworkElement).Unloaded += (el, ar) => scrollScope.UnRegisterChildScrollInfo(element);
                (element as FrameworkElement).Loaded += (el, ar) => scrollScope.RegisterChildScrollInfo(element);
            }
        }

        /// <summary>
        /// NaN, the default, means the extent on that axis follows the content's desired size. Any
        /// other value fixes the extent, and it also makes that axis's offset be clamped during
        /// measure and copied to registered children.
        /// </summary>
        public static readonly DependencyProperty LogicalWidthProperty = DependencyProperty.Register(
          "LogicalWidth", typeof(double), typeof(ScrollingScope), new UIPropertyMetadata(double.NaN, OnLogicalSizeChanged));

        public static readonly DependencyProperty LogicalHeightProperty = DependencyProperty.Register(
            "LogicalHeight", typeof(double), typeof(ScrollingScope), new UIPropertyMetadata(double.NaN, OnLogicalSizeChanged));

        public double LogicalWidth {
            get { return (double)GetValue(LogicalWidthProperty); }
            set { SetValue(LogicalWidthProperty, value); }
        }

        public double LogicalHeight {
            get { return (double)GetValue(LogicalHeightProperty); }
            set { SetValue(LogicalHeightProperty, value); }
        }

        /// <summary>
        /// A new logical size changes the extent, so measure is invalidated to recompute the extent
        /// and clamp the offsets again.
        /// </summary>
        private static void OnLogicalSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pe = d.SafeCast<ScrollingScope>(e.Property);
            pe.InvalidateMeasure();
        }

        /// <summary>
        /// Passes the current offsets back through the setters so they are clamped against a
        /// changed extent or viewport, skipping any axis whose logical size is NaN. Example: with
        /// offset 300, extent shrunk to 400 and viewport 200, the offset becomes 200.
        /// </summary>
        private void CheckLogicalSizeBounds()
        {
            if (!double.IsNaN(LogicalWidth)) {
                SetHorizontalOffset(HorizontalOffset);
            }
            if (!double.IsNaN(LogicalHeight)) {
                SetVerticalOffset(VerticalOffset);
            }
        }

        public static readonly DependencyProperty LengthProperty = DependencyProperty.Register(
            "Length", typeof(double), typeof(ScrollingScope), new UIPropertyMetadata(0.0d));
        public double Length {
            get { return (double)GetValue(LengthProperty); }
            set { SetValue(LengthProperty, value); }
        }

        public ScrollingScope()
        {
            RenderTransform = transform;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The viewport is the full measure constraint, so it can be infinite when the parent
            // measures without bounds. In that case ViewportWidth >= ExtentWidth holds, and the
            // setters pin that offset to zero.
            ViewportWidth = constraint.Width;
            ViewportHeight = constraint.Height;
            CanHorizontallyScroll = true;
            CanVerticallyScroll = true;

            //Allow to size to its content if LogicalSize is NaN
            var childSize = base.MeasureOverride(constraint);
            // Example: LogicalWidth 1200 with content that wants 300 gives an extent of 1200, so
            // the scope can scroll past what the content measured.
            ExtentWidth = double.IsNaN(LogicalWidth) ? childSize.Width : LogicalWidth;
            ExtentHeight = double.IsNaN(LogicalHeight) ? childSize.Height : LogicalHeight;

            // Clamping runs once the extent is known. The setters invalidate measure only when an
            // offset actually changes, so this re-entry settles after one extra pass.
            CheckLogicalSizeBounds();
            InvalidateScrollInfo();
            return childSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // The content is arranged at the scope's own size at the origin, and scrolling comes
            // only from the render transform. The message is passed to SafeCast for the case where
            // the first visual child is not a FrameworkElement.
            var child = GetVisualChild(0).SafeCast<FrameworkElement>("Child of a ScrollingScope mus be a {0}");


            var rect = new Rect(0, 0, arrangeBounds.Width, arrangeBounds.Height);
            child.Arrange(rect);

            return arrangeBounds;
        }

        #region nested scroll test
        /// <summary>
        /// Child scroll elements that mirror this scope. It is a HashSet, so repeated registrations
        /// from Loaded add each element only once.
        /// </summary>
        private HashSet<IScrollInfo> childScrollInfos = new HashSet<IScrollInfo>();

        /// <summary>
        /// Gives the child this scope's ScrollOwner, and also sets its Scope when it implements
        /// IScopeScrollInfo. It then invalidates so the child picks up the current offsets and
        /// viewport size.
        /// </summary>
        public void RegisterChildScrollInfo(IScrollInfo scrollInfo)
        {
            scrollInfo.AssertParameterNotNull("scrollInfo");
            childScrollInfos.Add(scrollInfo);
            scrollInfo.ScrollOwner = ScrollOwner;
            var scope = scrollInfo as IScopeScrollInfo;
            if (scope != null)
                scope.Scope = this;
            InvalidateScrollInfo();
            InvalidateMeasure();
        }
        /// <summary>
        /// Detaches the child from both the owner and the scope. Removing an element that was never
        /// registered leaves the set unchanged.
        /// </summary>
        public void UnRegisterChildScrollInfo(IScrollInfo scrollInfo)
        {
            scrollInfo.AssertParameterNotNull("scrollInfo");
            childScrollInfos.Remove(scrollInfo);
            scrollInfo.ScrollOwner = null;
            var scope = scrollInfo as IScopeScrollInfo;
            if (scope != null)
                scope.Scope = null;
        }
        #endregion

        #region IScrollInfo Members

        public bool CanHorizontallyScroll { get; set; }

        public bool CanVerticallyScroll { get; set; }

        public double ExtentHeight { get; set; }

        public double ExtentWidth { get; set; }

        public double HorizontalOffset { get; protected set; }

        public double VerticalOffset { get; protected set; }

        public double ViewportHeight { get; protected set; }

        public double ViewportWidth { get; protected set; }

        public ScrollViewer ScrollOwner { get; set; }

        public void SetHorizontalOffset(double offset)
        {
            // Negative offsets, or content that fits inside the viewport, give 0; otherwise the
            // offset is capped at extent minus viewport. Example: extent 500, viewport 200 and a
            // request of 400 give 300.
            if (offset < 0 || ViewportWidth >= ExtentWidth) {
                offset = 0;
            } else {
                if (offset + ViewportWidth >= ExtentWidth) {
                    offset = ExtentWidth - ViewportWidth;
                }
            }

            // An equal offset does nothing, which keeps the measure and clamp cycle from
            // repeating.
            if (HorizontalOffset != offset) {
                HorizontalOffset = offset;
                transform.X = -offset;
                InvalidateMeasure();
                InvalidateScrollInfo();
            }
        }

        /// <summary>
        /// Does nothing until a ScrollOwner is set. After that it notifies the owner and copies
        /// this scope's offsets to each child on axes that have a set logical size. It also passes
        /// the viewport size to IScopeScrollInfo children, so the children scroll in step with the
        /// scope.
        /// </summary>
        private void InvalidateScrollInfo()
        {
            if (ScrollOwner != null) {
                ScrollOwner.InvalidateScrollInfo();

                foreach (var scrollInfo in childScrollInfos) {
                    if (!double.IsNaN(LogicalWidth))
                        scrollInfo.SetHorizontalOffset(HorizontalOffset);
                    if (!double.IsNaN(LogicalHeight))
                        scrollInfo.SetVerticalOffset(VerticalOffset);

                    var scope = scrollInfo as IScopeScrollInfo;
                    if (scope != null)
                        scope.SetViewPortSize(ViewportWidth, ViewportHeight);
                }
            }
        }

        /// <summary>
        /// Same clamping and update as SetHorizontalOffset, applied to the vertical axis and
        /// transform.Y.
        /// </summary>
        public void SetVerticalOffset(double offset)
        {
            if (offset < 0 || ViewportHeight >= ExtentHeight) {
                offset = 0;
            } else {
                if (offset + ViewportHeight >= ExtentHeight) {
                    offset = ExtentHeight - ViewportHeight;
                }
            }

            if (VerticalOffset != offset) {
                VerticalOffset = offset;
                transform.Y = -offset;
                InvalidateMeasure();
                InvalidateScrollInfo();
            }
        }

        /// <summary>
        /// Each step is its factor times UnitOffset. All factors are 5, so line, mouse wheel and
        /// page moves are each 25 units.
        /// </summary>
        public void LineDown()
        {
            SetVerticalOffset(VerticalOffset + LineOffset * UnitOffset);
        }

        public void LineUp()
        {
            SetVerticalOffset(VerticalOffset - LineOffset * UnitOffset);
        }

        public void LineLeft()
        {
            SetHorizontalOffset(HorizontalOffset - LineOffset * UnitOffset);
        }

        public void LineRight()
        {
            SetHorizontalOffset(HorizontalOffset + LineOffset * UnitOffset);
        }

        /// <summary>
        /// Returns the rectangle unchanged and leaves every offset as it is.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            return rectangle;
        }

        public void MouseWheelDown()
        {
            SetVerticalOffset(VerticalOffset + MouseWheelOffset * UnitOffset);
        }

        public void MouseWheelUp()
        {
            SetVerticalOffset(VerticalOffset - MouseWheelOffset * UnitOffset);
        }

        public void MouseWheelLeft()
        {
            SetHorizontalOffset(HorizontalOffset - MouseWheelOffset * UnitOffset);
        }

        public void MouseWheelRight()
        {
            SetHorizontalOffset(HorizontalOffset + MouseWheelOffset * UnitOffset);
        }

        public void PageDown()
        {
            SetVerticalOffset(VerticalOffset + PageOffset * UnitOffset);
        }

        public void PageUp()
        {
            SetVerticalOffset(VerticalOffset - PageOffset * UnitOffset);
        }

        public void PageLeft()
        {
            SetHorizontalOffset(HorizontalOffset - PageOffset * UnitOffset);
        }

        public void PageRight()
        {
            SetHorizontalOffset(HorizontalOffset + PageOffset * UnitOffset);
        }

        #endregion

        /// <summary>
        /// Step multipliers used by the line, mouse wheel and page methods, each scaled by
        /// UnitOffset.
        /// </summary>
        private double LineOffset = 5;
        private double UnitOffset = 5;
        private double MouseWheelOffset = 5;
        private double PageOffset = 5;
    }
}
