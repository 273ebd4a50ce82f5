/*
 * Switches a text box between single-line and multi-line layout according to its content. Turning
 * the property on sets AcceptsReturn and hooks TextChanged, so UpdateMultiline re-evaluates
 * wrapping and scroll bars on every edit. It also hooks PreviewKeyDown, so Ctrl+Return splices a
 * line break in at the caret. That splice sets Text, which raises TextChanged and flips the layout
 * in turn.
 */
using Obrivan.Controls.AttachedProperties.Helpers;
using System;

namespace Obrivan.Controls.AttachedProperties.TextBoxHelpers
{
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Input;

    class AutoMultiline : PropertyHelpersBase<System.Windows.Controls.TextBox>
    {
        public static void PropertyChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
        {
            var owner = CheckAndCast(d);

            // Removing first keeps at most one subscription per box, since removing a handler that
            // was never added does nothing; turning the property off leaves both handlers
            // detached.
            owner.PreviewKeyDown -= Owner_PreviewKeyDown;
            owner.TextChanged -= owner_TextChanged;
            
            if (true.Equals(e.NewValue))
            {
                owner.PreviewKeyDown += Owner_PreviewKeyDown;
                owner.TextChanged += owner_TextChanged;
                owner.AcceptsReturn = true;

                UpdateMultiline(owner);
            }
        }

        static void UpdateMultiline(object sender)
        {
            var owner = CheckAndCast(sender);
            var text = owner.Text;
            // Only the full Environment.NewLine sequence counts, so a lone line feed without a
            // carriage return keeps the box in single-line mode.
            if (text.Contains(Environment.NewLine))
            {
                owner.TextWrapping = TextWrapping.WrapWithOverflow;
                owner.VerticalScrollBarVisibility = owner.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            else
            {
                owner.TextWrapping = TextWrapping.NoWrap;
                owner.VerticalScrollBarVisibility = owner.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }

        static void owner_TextChanged(object sender , TextChangedEventArgs e)
        {
            UpdateMultiline(sender);
        }

        static void Owner_PreviewKeyDown(object sender , KeyEventArgs e)
        {
            System.Windows.Controls.TextBox owner = CheckAndCast(sender);

            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))
            {
                int caretIndex = owner.CaretIndex;
                var originalText = owner.Text;
                // Example: Text "ab" with the caret at 1 becomes "a", a line break and "b", and
                // the caret is then placed at 3, just after the inserted break.
                var content = originalText.Substring(0, caretIndex) + Environment.NewLine + originalText.Substring(caretIndex);

                owner.Text = content;
                owner.CaretIndex = caretIndex + 2; // newline contains two characters
            }
        }
    }
}
