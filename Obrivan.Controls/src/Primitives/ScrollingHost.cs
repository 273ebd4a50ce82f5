/*
 * Hosts one child that is measured at unlimited size and shown through a smaller viewport,
 * implementing WPF's IScrollInfo so a ScrollViewer can drive it. Measuring records the child's
 * full size as the extent and the visible part as the viewport. The line, wheel and page methods
 * go through SetHorizontalOffset or SetVerticalOffset, which clamp and store the offset and
 * invalidate measure; arrange then shifts the child by the negative offsets. A ScrollOwner, when
 * set, is told after each measure and each offset change.
 */
using System;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obrivan.Utils;


namespace Obrivan.Controls.Primitives
{
	public class ScrollingHost : ContentControl, IScrollInfo { private const double LineOffset = 5.0, UnitOffset = 5.0, MouseWheelOffset = 5.0, PageOffset = 5.0;
		
		public ScrollingHost() { CanHorizontallyScroll = true; CanVerticallyScroll = true; ClipScrollToExtent = true; }
		
		/// <summary>
		/// The child is measured with no limits, so its desired size is the full extent, and the
		/// viewport is that extent capped by the constraint: a 200x100 constraint and a 300x50
		/// child give extent 300x50, and viewport and result 200x50.
		/// </summary>
		protected override Size MeasureOverride(Size constraint) { var v = base.MeasureOverride(new Size(double.PositiveInfinity, double.PositiveInfinity));
			ExtentWidth = v.Width;
			ExtentHeight = v.Height;
			var s = new Size(Math.Min(constraint.Width, v.Width),
			                 Math.Min(constraint.Height, v.Height));
			ViewportWidth = s.Width;
			ViewportHeight = s.Height;
			InvalidateScrollInfo();
			return s;
		}
		
		/// <summary>
		/// Placing the child at minus the offsets slides its scrolled part into view; with
		/// HorizontalOffset 40 its left edge sits at x = -40. Its size is at least finalSize on
		/// each axis, so a smaller child still fills the host.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize) { var child = this.GetVisualChild(0).SafeCast<FrameworkElement>("Child of a ScrollingHost must be a {0}");
			var cSize = child.DesiredSize;

			var r = new Rect(CanHorizontallyScroll ? -HorizontalOffset : 0,
			                 CanVerticallyScroll ? -VerticalOffset : 0,
			                 Math.Max(cSize.Width, finalSize.Width),
			                 Math.Max(cSize.Height, finalSize.Height));
			
			child.Arrange(r);
			
			return finalSize;
		}

		/// <summary>
		/// Each line, wheel and page move steps 25 units and relies on the setters for clamping, so
		/// LineUp at offset 10 ends at 0.
		/// </summary>
		public void LineDown() { SetVerticalOffset(VerticalOffset + 25.0); }
		public void LineUp() { SetVerticalOffset(VerticalOffset - 25.0); }
		public void LineLeft() { SetHorizontalOffset(HorizontalOffset - 25.0);}
		public void LineRight() { SetHorizontalOffset(HorizontalOffset + 25.0); }
		
		public Rect MakeVisible(Visual visual, Rect rectangle) { return rectangle; }
		
		public void MouseWheelDown() { SetVerticalOffset(VerticalOffset + 25.0); }
		public void MouseWheelUp() { SetVerticalOffset(VerticalOffset - 25.0); }
		public void MouseWheelLeft() { SetHorizontalOffset(HorizontalOffset - 25.0); }
		public void MouseWheelRight() { SetHorizontalOffset(HorizontalOffset + 25.0); }
		
		public void PageDown() { SetVerticalOffset(VerticalOffset + 25.0); }
		public void PageUp() { SetVerticalOffset(VerticalOffset - 25.0); }
		public void PageLeft() { SetHorizontalOffset(HorizontalOffset - 25.0); }
		public void PageRight() { SetHorizontalOffset(HorizontalOffset + 25.0); }
		
		bool canHorizontallyScroll;
		public bool CanHorizontallyScroll
		{
			get { return canHorizontallyScroll; }
			set { canHorizontallyScroll = value; }
		}
		
		bool canVerticallyScroll;
		public bool CanVerticallyScroll
		{
			get { return canVerticallyScroll; }
			set { canVerticallyScroll = value; }
		}

		double extentHeight;
		public double ExtentHeight
		{
			get { return extentHeight; }
			set { extentHeight = value; }
		}
		
		double extentWidth;
		public double ExtentWidth
		{
			get { return extentWidth; }
			set { extentWidth = value; }
		}
		
		double horizontalOffset;
		public double HorizontalOffset
		{
			get { return horizontalOffset; }
			protected set { horizontalOffset = value; }
		}

		double verticalOffset;
		public double VerticalOffset
		{
			get { return verticalOffset; }
			protected set { verticalOffset = value; }
		}

		double viewportHeight;
		public double ViewportHeight
		{
			get { return viewportHeight; }
			protected set { viewportHeight = value; }
		}

		double viewportWidth;
		public double ViewportWidth
		{
			get { return viewportWidth; }
			protected set { viewportWidth = value; }
		}

		ScrollViewer scrollOwner;
		public ScrollViewer ScrollOwner
		{
			get { return scrollOwner; }
			set { scrollOwner = value; }
		}

		bool clipScrollToExtent;
		public bool ClipScrollToExtent
		{
			get { return clipScrollToExtent; }
			set { clipScrollToExtent = value; }
		}
		
		public void SetHorizontalOffset(double offset)
		{
			// Negative offsets, and any offset while the content fits in the viewport, become 0.
			// With ClipScrollToExtent on, extent 300 and viewport 200, an offset of 150 is cut to
			// 100; with it off, offsets past the end are kept.
			if (offset < 0 || this.ViewportWidth >= this.ExtentWidth)
			{
				offset = 0;
			}
			else
			{
				if (this.ClipScrollToExtent && offset + this.ViewportWidth >= this.ExtentWidth)
				{
					offset = this.ExtentWidth - this.ViewportWidth;
				}
			}

			// Only a real change triggers work: InvalidateMeasure leads to a new layout pass whose
			// arrange moves the child, then the owner is notified.
			if (HorizontalOffset != offset)
			{
				this.HorizontalOffset = offset;
				this.InvalidateMeasure();
				this.InvalidateScrollInfo();
			}
		}
		
		/// <summary>
		/// With no ScrollOwner set, nothing is notified.
		/// </summary>
		void InvalidateScrollInfo() {
			if (ScrollOwner != null) ScrollOwner.InvalidateScrollInfo();
		}
		
		/// <summary>
		/// Same clamping as SetHorizontalOffset, on the vertical axis.
		/// </summary>
		public void SetVerticalOffset(double offset)
		{
			if (offset < 0 || this.ViewportHeight >= this.ExtentHeight)
			{
				offset = 0;
			}
			else
			{
				if (this.ClipScrollToExtent && offset + this.ViewportHeight >= this.ExtentHeight)
				{
					offset = this.ExtentHeight - this.ViewportHeight;
				}
			}

			if (VerticalOffset != offset)
			{
				this.VerticalOffset = offset;
				this.InvalidateMeasure();
				this.InvalidateScrollInfo();
			}
		}

		bool isTransparent;
		/// <summary>
		/// Defines whether the control should be entirely transparent to input (e.g., hit tests)
		/// </summary>
		public bool IsTransparent { get { return isTransparent; } set { isTransparent = value; } }
				
		/// <summary>
		/// When IsTransparent is set, both overloads return null in place of the base result, so no
		/// hit is reported from this element.
		/// </summary>
		protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters) { if (IsTransparent) return null; else return base.HitTestCore(hitTestParameters); }
		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) { if (IsTransparent) return null; else return base.HitTestCore(hitTestParameters); }
	}
}
