/*
 * Keeps the ScrollViewer offset attached properties and the real scroll position in step. A
 * property change scrolls the viewer and hooks ScrollChanged. After that, every scroll writes both
 * actual offsets back into the properties.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.ScrollViewerHelpers
{
  internal class Offset : PropertyHelpersBase<System.Windows.Controls.ScrollViewer> {
    public static void HorizontalOffsetChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
    {
      System.Windows.Controls.ScrollViewer scroller = CheckAndCast(o);
      // Unsubscribing before subscribing leaves exactly one handler, however often either offset
      // changes.
      scroller.ScrollChanged -= scroll_ScrollChanged;
      scroller.ScrollChanged += scroll_ScrollChanged;
      double val = (double)args.NewValue;
      scroller.ScrollToHorizontalOffset( val );
    }

    static void scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      DependencyObject o = sender as DependencyObject;
      // Writing only differing values avoids a property change, and so another scroll request,
      // when the offsets already match.
      if (ScrollViewer.GetHorizontalOffset(o) != e.HorizontalOffset)
      {
        ScrollViewer.SetHorizontalOffset(o, e.HorizontalOffset);
      }
      if (ScrollViewer.GetVerticalOffset(o) != e.VerticalOffset)
      {
        ScrollViewer.SetVerticalOffset(o, e.VerticalOffset);
      }
    }



    public static void VerticalOffsetChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
    {
      System.Windows.Controls.ScrollViewer scroller = CheckAndCast(o);
      scroller.ScrollChanged -= scroll_ScrollChanged;
      scroller.ScrollChanged += scroll_ScrollChanged;

      double val = (double)args.NewValue;
      scroller.ScrollToVerticalOffset( val );
    }
  }
}
