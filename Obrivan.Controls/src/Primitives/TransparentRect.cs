/*
 * Rectangle shape that draws its Fill and stroke inside its arranged bounds but never reports a
 * hit, so pointer input falls through to whatever lies beneath it. Arrange computes the inset
 * rectangle that both rendering and DefiningGeometry use, and the pen is built from the stroke
 * properties when the shape is first rendered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Obrivan.Utils;

namespace Obrivan.Controls.Primitives
{
	public class TransparentRect : Shape
	{
        private Rect _rect;
        private Pen _pen;

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.AssertParameterNotNull("drawingContext");
            Pen pen = GetPen();
            drawingContext.DrawRectangle(Fill, pen, _rect);
        }

        /// <summary>
        /// Returns null when there is no visible stroke. Otherwise it builds the pen on the first
        /// call, freezes it and reuses that same instance on later calls.
        /// </summary>
        internal Pen GetPen()
        {
            if (IsPenNoOp)
            {
                return null;
            }
            if (_pen == null)
            {
                double num = Math.Abs(StrokeThickness);
                _pen = new Pen
                {
                    Thickness = num,
                    Brush = Stroke,
                    StartLineCap = StrokeStartLineCap,
                    EndLineCap = StrokeEndLineCap,
                    DashCap = StrokeDashCap,
                    LineJoin = StrokeLineJoin,
                    MiterLimit = StrokeMiterLimit,
                    DashStyle = new DashStyle(StrokeDashArray, StrokeDashOffset)
                };
                _pen.Freeze();
            }
            return _pen;
        }

        /// <summary>
        /// True when Stroke is null or when the thickness is NaN or zero, meaning no stroke is
        /// drawn.
        /// </summary>
        internal bool IsPenNoOp
        {
            get
            {
                double strokeThickness = StrokeThickness;
                if (Stroke != null && !double.IsNaN(strokeThickness))
                {
                    return strokeThickness == 0.0;
                }
                return true;
            }
        }

        internal double GetStrokeThickness()
        {
            if (IsPenNoOp)
            {
                return 0.0;
            }
            return Math.Abs(StrokeThickness);
        }

        /// <summary>
        /// Insets the rectangle by half the stroke so the stroke's outer edge meets the bounds.
        /// Example: thickness 4 in 100 by 50 gives Rect(2, 2, 96, 46), and Math.Max keeps the size
        /// at zero when the stroke is wider than the bounds.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            double strokeThickness = GetStrokeThickness();
            double offset = strokeThickness * 0.5;
            _rect = new Rect(offset, offset, Math.Max(0.0, finalSize.Width - strokeThickness), Math.Max(0.0, finalSize.Height - strokeThickness));
            return base.ArrangeOverride(finalSize);
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                return new RectangleGeometry(_rect, 0.0, 0.0);
            }
        }


        /// <summary>
        /// Both hit-test overloads return null, so neither geometry nor point hit tests ever find
        /// this shape.
        /// </summary>
        protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters)
        {
            return null;
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            return null;
        }
	}
}
