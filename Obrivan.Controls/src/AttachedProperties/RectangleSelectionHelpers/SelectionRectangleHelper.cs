/*
 * Lets the user drag a selection rectangle over an element and reports which marked selection
 * targets it covers. The constructor attaches only a preview mouse-down handler. A valid left
 * click attaches move, mouse-up, capture-loss and focus-loss handlers and creates an adorner that
 * is not yet shown. The first move beyond the system drag distance shows the adorner and captures
 * the mouse. Mouse-up, capture loss or focus leaving the element hit-tests the rectangle and
 * raises SelectionCompletedEvent, then FinishDrag detaches all per-gesture handlers and resets the
 * state.
 */
using System;
using System.Collections.Generic;
using Obrivan.Utils;
using Obrivan.Core;

namespace Obrivan.Controls.AttachedProperties.RectangleSelectionHelpers {
  using System.Windows;
  using System.Windows.Documents;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;

  public class SelectionRectangleHelper: IDisposable
  {
    /// <summary>
    /// Attaches the helper to given element.
    /// </summary>
    /// <param name="element"></param>
    public SelectionRectangleHelper(UIElement element)
    {
      element.AssertParameterNotNull("element");
      this.element = element;
      // Only this handler lives as long as the helper; the other handlers exist for one gesture at
      // a time.
      element.PreviewMouseLeftButtonDown += OnParentElementMouseLeftButtonDown;
    }

    /// <summary>
    /// Validates if click came from appropriate element.
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    protected bool ValidateClick(object source ) {
      DependencyObject sourceDO = source as DependencyObject;
      if (sourceDO == null) return false;

      // GetParent gets element and a predicate that matches selection targets, elements whose
      // IsStartSelectionVisible is false, buttons and scroll bars. Any non-null result means the
      // click belongs to one of those, so it must not start a rectangle.
      DependencyObject p = sourceDO.GetParent<DependencyObject>((DependencyObject)element
        , a =>
               RectangleSelection.GetIsSelectionTarget(a) ||
             !RectangleSelection.GetIsStartSelectionVisible(a) ||
            ((a as System.Windows.Controls.Primitives.ButtonBase) != null) ||
            ((a as System.Windows.Controls.Primitives.ScrollBar) != null));
      return p == null;
    }

    private readonly UIElement element;

    /// <summary>
    /// Non-null from a valid mouse-down until FinishDrag; it holds the start and end points even
    /// while the adorner is not yet in the layer.
    /// </summary>
    SelectionRectangleAdorner _Rectangle;

    /// <summary>
    /// Currently used visual rectangle.
    /// </summary>
    SelectionRectangleAdorner Rectangle
    {
      get
      {
        return _Rectangle;
      }
      set
      {
        _Rectangle = value;
      }
    }


    void OnParentElementMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
    {
      // Clears whatever an earlier gesture left, so handlers are never subscribed twice.
      FinishDrag();
      if (!ValidateClick(e.OriginalSource)) return;

      // in case there is no selection rectangle adorner which could be shown
      if (AdornerLayer.GetAdornerLayer( element ) == null)
        return;

      Trace("Mouse Down");

      // Passing true delivers MouseMove even when a child element has already marked it handled.
      element.AddHandler( UIElement.MouseMoveEvent, new MouseEventHandler( OnParentElementMouseMove ), true );
      element.LostMouseCapture += OnParentElementLostMouseCapture;
      element.PreviewMouseUp += OnParentElementPreviewMouseLeftButtonUp;
      element.LostFocus += new RoutedEventHandler(element_LostFocus);
      
      // The adorner is only created here; it is added to the layer once the drag passes the
      // threshold in OnParentElementMouseMove.
      Rectangle = new SelectionRectangleAdorner(element);
      Rectangle.StartPoint = e.GetPosition(element);

    }

    void element_LostFocus(object sender, RoutedEventArgs e)
    {
      var d = FocusManager.GetFocusScope(element);
      var fu = FocusManager.GetFocusedElement(d);
      // Checks whether the newly focused element in the element's focus scope lies within element;
      // if not, the gesture ends as if the button were released.
      var p = ((DependencyObject)fu).GetParent<DependencyObject>(element, a=>a == element);
      if (p != element) {
        OnParentElementPreviewMouseLeftButtonUp(sender,null);
      }
    }

    void OnParentElementLostMouseCapture( object sender, MouseEventArgs e )
    { 
      Trace("LostCapture");
      // Losing capture, for example to another window, commits the selection when a rectangle is
      // showing, otherwise just cleans up.
      OnParentElementPreviewMouseLeftButtonUp(sender, null);
    }

    private void FinishDrag()
    {
      Trace("Finish drag");
      // A new delegate instance still removes the earlier one, because delegates compare equal by
      // target and method.
      element.RemoveHandler( UIElement.MouseMoveEvent, new MouseEventHandler( OnParentElementMouseMove ) );
      // Detached before ReleaseMouseCapture below, so releasing capture does not re-enter this
      // gesture through OnParentElementLostMouseCapture.
      element.LostMouseCapture -= OnParentElementLostMouseCapture; 
      element.PreviewMouseUp -= OnParentElementPreviewMouseLeftButtonUp;
      element.LostFocus -= element_LostFocus;
      if( Rectangle != null ) {
        AdornerLayer layer = AdornerLayer.GetAdornerLayer( element );

        if( layer != null )
        {
          layer.Remove( Rectangle );
        }
          
        Rectangle.IsRemoved = true;
        Rectangle = null;
      }
      isSelecting = false;

      element.ReleaseMouseCapture();
    }

    /// <summary>
    /// Processes the left mouse button up event.
    /// </summary>
    /// <param name="sender">Parent element on which behavior is attached.</param>
    /// <param name="e">Event arguments.</param>
    void OnParentElementPreviewMouseLeftButtonUp( object sender, MouseButtonEventArgs e)
    {
      // A plain click that never passed the drag threshold raises no event and only cleans up.
      if( isSelecting ) {
        Trace("Mous Up");
        var selectedItems = new HashSet<FrameworkElement>();
        // The filter skips elements that are not Visible, together with their children. Each hit
        // visual is mapped to its selection target, and the HashSet keeps a target that many of
        // its visuals hit only once. Rect(StartPoint, EndPoint) handles any drag direction: start
        // (50,40) and end (10,10) give x 10, y 10, width 40, height 30.
        VisualTreeHelper.HitTest(element,
          o => (Visibility)o.GetValue(UIElement.VisibilityProperty) != Visibility.Visible ?
            HitTestFilterBehavior.ContinueSkipSelfAndChildren :
            HitTestFilterBehavior.Continue,
          r => {

            var p = r.VisualHit.GetParent<DependencyObject>( element, RectangleSelection.GetIsSelectionTarget ) as FrameworkElement;
            if( p != null && RectangleSelection.GetIsSelectionTarget( p ) ) selectedItems.Add( p );
            return HitTestResultBehavior.Continue;
          },
          new GeometryHitTestParameters(new RectangleGeometry(
            new Rect(Rectangle.StartPoint, Rectangle.EndPoint)
          )));

        RectangleSelectionEventArgs ea = 
          new RectangleSelectionEventArgs(RectangleSelection.SelectionCompletedEvent) { SelectedItems = selectedItems };
        // Raised as a routed event on element, where handlers such as
        // EnableViewModelRectangleSelection.OnRectangleSelectionCompleted receive the set.
        element.RaiseEvent(ea);
      }

      FinishDrag();
    }

    

    void Trace(string msg)
    {
    }

    bool isSelecting;

    /// <summary>
    /// Processes the mouse move event.
    /// </summary>
    /// <param name="sender">Parent element on which behavior is attached.</param>
    /// <param name="e">Event arguments.</param>
    void OnParentElementMouseMove( object sender, MouseEventArgs e )
    {
      // If the button was released without a mouse-up reaching this helper, the gesture ends
      // without raising a selection.
      if( e.MouseDevice.LeftButton == MouseButtonState.Released )
      {
        FinishDrag();
        return;
      }
      Trace("Mouse move {0}".FormatStr(isSelecting));

      Point end = e.GetPosition( element );
      // With a minimum horizontal distance of 4 and a start X of 100, moving to X 105 starts the
      // rectangle, while X 103 does not.
      if( !isSelecting && 
        this.Rectangle != null &&
        (Math.Abs( Rectangle.StartPoint.X - end.X ) > SystemParameters.MinimumHorizontalDragDistance ||
          Math.Abs( Rectangle.StartPoint.Y - end.Y ) > SystemParameters.MinimumVerticalDragDistance) )
      {
        Trace("Starting Rectangle");
        AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
        // Removing before adding keeps the adorner in the layer only once.
        if (Rectangle != null) layer.Remove(Rectangle);
        layer.Add(Rectangle);
        isSelecting = true;
        // Capture keeps moves and the release arriving when the pointer leaves element; losing it
        // later ends the gesture.
        element.CaptureMouse();
      }

      if( Rectangle != null && isSelecting )
      {
        Trace("drwaing Rectangle");
        Rectangle.EndPoint = end;
        Rectangle.InvalidateVisual();
        
      }

      // Every move while the gesture handlers are attached is marked handled, including moves
      // before the threshold.
      e.Handled = true;
    }

    #region IDisposable Members

    public void Dispose()
    {
      // Handlers added for an active gesture are removed by FinishDrag, not here.
      element.PreviewMouseLeftButtonDown -= OnParentElementMouseLeftButtonDown;
    }

    #endregion
  }
}
