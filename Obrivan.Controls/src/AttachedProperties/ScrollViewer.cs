/*
 * Defines attached properties for WPF ScrollViewer instances, each with a static getter and setter
 * that go through CheckedGetValue and CheckedSetValue. The shared-scroll-scope properties pass
 * their changes to SharedScrollScope callbacks. The offset properties pass theirs to Offset, which
 * scrolls the viewer and writes its actual offsets back into them. The two scroll-bar visibility
 * properties register no callback, so here they only store a value.
 */
using Obrivan.Controls.AttachedProperties.ScrollViewerHelpers;
using Obrivan.Utils;
using System.Windows;
using System.Windows.Controls;

namespace Obrivan.Controls.AttachedProperties
{
  /// <summary>
  /// Holds attached properties for <see cref="System.Windows.Controls.ScrollViewer"/>.
  /// </summary>
  public static class ScrollViewer {
    /// <summary>
    /// Horizontal scope name, null by default; every change, including back to null, is handed to
    /// SharedScrollScope.HorizontalSharedScrollScopeChanged.
    /// </summary>
    public static readonly DependencyProperty HorizontalSharedScrollScopeProperty
     = DependencyProperty.RegisterAttached( "HorizontalSharedScrollScope", typeof( string ), typeof( ScrollViewer ),
       new FrameworkPropertyMetadata( null
         , new PropertyChangedCallback( SharedScrollScope.HorizontalSharedScrollScopeChanged ) ) );
    public static string GetHorizontalSharedScrollScope(DependencyObject obj)
    {
      return (string)obj.CheckedGetValue( HorizontalSharedScrollScopeProperty );
    }
    public static void SetHorizontalSharedScrollScope(DependencyObject obj, string value)
    {
      obj.CheckedSetValue( HorizontalSharedScrollScopeProperty, value );
    }

    /// <summary>
    /// Vertical counterpart of the horizontal scope, with its own callback in SharedScrollScope.
    /// </summary>
    public static readonly DependencyProperty VerticalSharedScrollScopeProperty
      = DependencyProperty.RegisterAttached( "VerticalSharedScrollScope", typeof( string ), typeof( ScrollViewer ),
        new UIPropertyMetadata( null
          , new PropertyChangedCallback( SharedScrollScope.VerticalSharedScrollScopeChanged ) ) );
    public static string GetVerticalSharedScrollScope(DependencyObject obj)
    {
      return (string)obj.CheckedGetValue( VerticalSharedScrollScopeProperty );
    }
    public static void SetVerticalSharedScrollScope(DependencyObject obj, string value)
    {
      obj.CheckedSetValue( VerticalSharedScrollScopeProperty, value );
    }

    /// <summary>
    /// Boolean, false by default; the callback runs only when the effective value actually flips.
    /// </summary>
    public static readonly DependencyProperty IsSharedScrollScopeProperty
      = DependencyProperty.RegisterAttached( "IsSharedScrollScope", typeof( bool ), typeof( ScrollViewer ),
        new UIPropertyMetadata( false, new PropertyChangedCallback( SharedScrollScope.IsSharedScrollScopeChanged ) ) );
    public static bool GetIsSharedScrollScope(DependencyObject obj)
    {
      return (bool)obj.CheckedGetValue( IsSharedScrollScopeProperty );
    }
    public static void SetIsSharedScrollScope(DependencyObject obj, bool value)
    {
      obj.CheckedSetValue( IsSharedScrollScopeProperty, value );
    }

    /// <summary>
    /// Defaults to Auto; no change callback is registered.
    /// </summary>
    public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty
      = DependencyProperty.RegisterAttached( "HorizontalScrollBarVisibility", typeof( ScrollBarVisibility )
      , typeof( ScrollViewer ), new UIPropertyMetadata( ScrollBarVisibility.Auto ) );
    public static ScrollBarVisibility GetHorizontalScrollBarVisibility(DependencyObject obj)
    {
      return (ScrollBarVisibility)obj.CheckedGetValue( HorizontalScrollBarVisibilityProperty );
    }
    public static void SetHorizontalScrollBarVisibility(DependencyObject obj, ScrollBarVisibility value)
    {
      obj.CheckedSetValue( HorizontalScrollBarVisibilityProperty, value );
    }

    public static readonly DependencyProperty VerticalScrollBarVisibilityProperty
      = DependencyProperty.RegisterAttached( "VerticalScrollBarVisibility", typeof( ScrollBarVisibility )
      , typeof( ScrollViewer ), new UIPropertyMetadata( ScrollBarVisibility.Auto ) );
    public static ScrollBarVisibility GetVerticalScrollBarVisibility(DependencyObject obj)
    {
      return (ScrollBarVisibility)obj.CheckedGetValue( VerticalScrollBarVisibilityProperty );
    }
    public static void SetVerticalScrollBarVisibility(DependencyObject obj, ScrollBarVisibility value)
    {
      obj.CheckedSetValue( VerticalScrollBarVisibilityProperty, value );
    }

    /// <summary>
    /// The default is 1.0, and WPF invokes the callback only when the effective value changes. So
    /// explicitly setting 1.0 on a fresh viewer neither scrolls it nor hooks ScrollChanged, while
    /// setting 0.0 does both.
    /// </summary>
    public static readonly DependencyProperty HorizontalOffsetProperty
      = DependencyProperty.RegisterAttached( "HorizontalOffset", typeof( double )
      , typeof( ScrollViewer ), new UIPropertyMetadata( 1.0, new PropertyChangedCallback( Offset.HorizontalOffsetChanged ) ) );
    public static double GetHorizontalOffset(DependencyObject obj)
    {
      return (double)obj.CheckedGetValue( HorizontalOffsetProperty );
    }
    public static void SetHorizontalOffset(DependencyObject obj, double value)
    {
      obj.CheckedSetValue( HorizontalOffsetProperty, value );
    }

    /// <summary>
    /// Same rules as HorizontalOffsetProperty, handled by Offset.VerticalOffsetChanged.
    /// </summary>
    public static readonly DependencyProperty VerticalOffsetProperty
      = DependencyProperty.RegisterAttached( "VerticalOffset", typeof( double )
      , typeof( ScrollViewer ), new UIPropertyMetadata( 1.0, new PropertyChangedCallback( Offset.VerticalOffsetChanged ) ) );
    public static double GetVerticalOffset(DependencyObject obj)
    {
      return (double)obj.CheckedGetValue( VerticalOffsetProperty );
    }
    public static void SetVerticalOffset(DependencyObject obj, double value)
    {
      obj.CheckedSetValue( VerticalOffsetProperty, value );
    }

  
  }
}
