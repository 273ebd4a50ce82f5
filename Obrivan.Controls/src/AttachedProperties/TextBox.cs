/*
 * Declares a set of boolean attached properties for WPF text boxes: selecting all text on focus or
 * on double click, focusing when the DataContext changes, moving the caret to the end on focus,
 * pushing the Text binding on lost keyboard focus, a shortcut-key update flag and automatic
 * multi-line layout. Each registration hands its change callback to a helper class in
 * TextBoxHelpers, which attaches or detaches control event handlers when the value flips. The
 * static Get and Set pairs are what XAML looks up by name for attached properties, and every pair
 * goes through CheckedGetValue and CheckedSetValue. The class name shadows the WPF TextBox, so the
 * helpers spell out System.Windows.Controls.TextBox.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Controls.AttachedProperties.TextBoxHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    /// <summary>
    /// Useful attached properties that will make the life of XAML developer easier
    /// </summary>
    public static class TextBox
    {
        /// <summary>
        ///   SelectOnFocus
        /// </summary>
        public static readonly DependencyProperty SelectOnFocusProperty = DependencyProperty.RegisterAttached(
      "SelectOnFocus",
      typeof(bool),
      typeof(TextBox),
      new UIPropertyMetadata(SelectOnFocus.PropertyChanged));

        /// <summary>
        /// The (bool) cast unboxes the stored value and relies on the property being registered as
        /// bool, which every registration here is.
        /// </summary>
        public static bool GetSelectOnFocus( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( SelectOnFocusProperty );
        }

        public static void SetSelectOnFocus( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( SelectOnFocusProperty , value );
        }

        /// <summary>
        ///   Selects all text of the TextBox on double click.
        /// </summary>
        public static readonly DependencyProperty SelectOnDoubleClickProperty = DependencyProperty.RegisterAttached(
        "SelectOnDoubleClick",
        typeof(bool),
        typeof(TextBox),
        new UIPropertyMetadata(SelectOnDoubleClick.PropertyChanged));

        public static bool GetSelectOnDoubleClick( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( SelectOnDoubleClickProperty );
        }

        public static void SetSelectOnDoubleClick( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( SelectOnDoubleClickProperty , value );
        }


        /// <summary>
        /// Defaults to false; when true, every DataContext change on the text box queues a Focus
        /// call.
        /// </summary>
        public static readonly DependencyProperty FocusOnDataContextChangedProperty
            = DependencyProperty.RegisterAttached(
                "FocusOnDataContextChanged",
                typeof(bool),
                typeof(TextBox),
                new UIPropertyMetadata( false , FocusOnDataContextChanged.PropertyChanged));

        public static bool GetFocusOnDataContextChanged( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( FocusOnDataContextChangedProperty );
        }

        public static void SetFocusOnDataContextChanged( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( FocusOnDataContextChangedProperty , value );
        }

        /// <summary>
        /// When true, each time the box gets keyboard focus the caret is moved after the last
        /// character.
        /// </summary>
        public static readonly DependencyProperty MoveCursorToEndOnFocusProperty
            = DependencyProperty.RegisterAttached(
                "MoveCursorToEndOnFocus",
                typeof(bool),
                typeof(TextBox),
                new UIPropertyMetadata( false , MoveCursorToEndOnFocus.PropertyChanged ) );

        public static bool GetMoveCursorToEndOnFocus( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( MoveCursorToEndOnFocusProperty );
        }

        public static void SetMoveCursorToEndOnFocus( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( MoveCursorToEndOnFocusProperty , value );
        }

        /// <summary>
        /// When true, losing keyboard focus writes the current Text to its binding source, if Text
        /// is bound.
        /// </summary>
        public static readonly DependencyProperty UpdateOnLostKeyboardFocusProperty = DependencyProperty.RegisterAttached(
        "UpdateOnLostKeyboardFocus",
        typeof(bool),
        typeof(TextBox),
        new PropertyMetadata(false, UpdateOnLostKeyboardFocus.PropertyChanged));

        public static bool GetUpdateOnLostKeyboardFocus( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( UpdateOnLostKeyboardFocusProperty );
        }

        public static void SetUpdateOnLostKeyboardFocus( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( UpdateOnLostKeyboardFocusProperty , value );
        }

        /// <summary>
        /// Its callback attaches no handlers, so setting this value does not change the control's
        /// behaviour.
        /// </summary>
        public static readonly DependencyProperty UpdateOnShotcutKeyProperty
            = DependencyProperty.RegisterAttached("UpdateOnShotcutKey", typeof (bool), typeof (TextBox),
                                                  new PropertyMetadata(false, UpdateOnShotcutKey.PropertyChanged));

        public static bool GetUpdateOnShotcutKey( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( UpdateOnShotcutKeyProperty );
        }

        public static void SetUpdateOnShotcutKey( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( UpdateOnShotcutKeyProperty , value );
        }

        /// <summary>
        /// When true, the box accepts Return, Ctrl+Return inserts a line break at the caret, and
        /// wrapping and scroll bars switch on only while the text holds a line break.
        /// </summary>
        public static readonly DependencyProperty AutoMultilineProperty
            = DependencyProperty.RegisterAttached( "AutoMultiline" , 
                typeof( bool ),
                typeof( TextBox ), 
                new PropertyMetadata( false , AutoMultiline.PropertyChanged ) );

        public static bool GetAutoMultiline( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( AutoMultilineProperty );
        }

        public static void SetAutoMultiline( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( AutoMultilineProperty , value );
        }

    }
}
