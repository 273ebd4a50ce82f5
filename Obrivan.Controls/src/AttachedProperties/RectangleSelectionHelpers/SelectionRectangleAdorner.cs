namespace Obrivan.Controls.AttachedProperties.RectangleSelectionHelpers {
  using System.Windows;
  using System.Windows.Documents;
  using System.Windows.Media;

  /// <summary>
  /// The rubber-band rectangle that SelectionRectangleHelper shows over its element while the user
  /// drags; both points are in the adorned element's coordinates.
  /// </summary>
  public class SelectionRectangleAdorner : Adorner
  {
    private static readonly Brush FillBrush = CreateFill();
    private static readonly Pen BorderPen = CreateBorder();

    public SelectionRectangleAdorner(UIElement adornedElement)
      : base(adornedElement)
    {
      IsHitTestVisible = false;
    }

    public Point StartPoint { get; set; }

    public Point EndPoint { get; set; }

    /// <summary>
    /// Set once the helper has taken the adorner out of the layer; nothing is drawn after that.
    /// </summary>
    public bool IsRemoved { get; set; }

    protected override void OnRender(DrawingContext drawingContext)
    {
      if (IsRemoved) return;
      drawingContext.DrawRectangle(FillBrush, BorderPen, new Rect(StartPoint, EndPoint));
    }

    private static Brush CreateFill()
    {
      var brush = new SolidColorBrush(SystemColors.HighlightColor) { Opacity = 0.25 };
      brush.Freeze();
      return brush;
    }

    private static Pen CreateBorder()
    {
      var pen = new Pen(SystemColors.HighlightBrush, 1);
      pen.Freeze();
      return pen;
    }
  }
}
