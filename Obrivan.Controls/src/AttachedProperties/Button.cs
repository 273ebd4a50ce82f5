/*
 * Lets a button open a context menu on click. Setting the attached ShowContextMenuOnClick flag to
 * true subscribes one shared static Click handler, and setting it back to false removes it. The
 * handler walks up the logical parent chain from the clicked button to the nearest element that
 * has a ContextMenu, then opens that menu placed at the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    public static class Button
    {
        public static bool GetShowContextMenuOnClick(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(ShowContextMenuOnClickProperty);
        }

        public static void SetShowContextMenuOnClick(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(ShowContextMenuOnClickProperty, value);
        }

        public static readonly DependencyProperty ShowContextMenuOnClickProperty =
            DependencyProperty.RegisterAttached("ShowContextMenuOnClick", 
                                                typeof(bool), 
                                                typeof(Button), 
                                                new UIPropertyMetadata(false, OnShowContextMenuOnClickPropertyChanged));

        private static void OnShowContextMenuOnClickPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // WPF runs this callback only when the value actually changes, so each switch to true
            // adds the handler once and the next switch to false removes it.
            var button = d.SafeCast<System.Windows.Controls.Button>(ShowContextMenuOnClickProperty);

            if ((bool)e.NewValue == true)
            {
                button.Click += OnClick;
            }
            else
            {
                button.Click -= OnClick;
            }
        }

        private static void OnClick(object sender, EventArgs args)
        {
            var button = sender.SafeCast<System.Windows.Controls.Button>("Click handler only available on Button");
            System.Windows.FrameworkElement parent = button;
            // The button's own ContextMenu is checked first. The walk follows the logical Parent,
            // so it ends at null when it reaches the top or an ancestor that is not a
            // FrameworkElement, and then no menu opens.
            while (parent != null && parent.ContextMenu == null)
            {
                parent = parent.Parent as System.Windows.FrameworkElement;
            }
            if (parent == null) return;

            var contextMenu = parent.ContextMenu;

            // Setting PlacementTarget to the button makes a menu owned by an ancestor open next to
            // the clicked button.
            contextMenu.PlacementTarget = button;
            contextMenu.IsOpen = true;
        }
    }
}
