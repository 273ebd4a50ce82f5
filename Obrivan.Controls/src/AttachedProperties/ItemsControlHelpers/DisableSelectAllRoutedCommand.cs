/*
 * Makes a bool attached property block the SelectAll routed command on an ItemsControl while the
 * value is true. OnPropertyChanged disposes the helper stored for the control when the old value
 * was true and creates a new one when the new value is true. The helper adds a PreviewCanExecute
 * handler on creation and removes it on Dispose. The handler answers the query as not executable
 * only when the command is a RoutedCommand named SelectAll and the query started at the control
 * itself, so SelectAll raised from elements inside it is left alone.
 */
using System;
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ItemsControlHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    class DisableSelectAllRoutedCommand : PropertyHelpersBase<ItemsControl>
    {
        private static readonly DependencyProperty HelperProperty = DependencyProperty.RegisterAttached("Helper", typeof(DisableSelectAllRoutedCommandHelper), typeof(DisableSelectAllRoutedCommand), new PropertyMetadata(null));

        private static DisableSelectAllRoutedCommandHelper GetHelper(DependencyObject obj)
        {
            return (DisableSelectAllRoutedCommandHelper)obj.GetValue(HelperProperty);
        }

        private static void SetHelper(DependencyObject obj, DisableSelectAllRoutedCommandHelper value)
        {
            obj.SetValue(HelperProperty, value);
        }

        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var itemsControl = CheckAndCast(d);

            if ((bool)e.OldValue)
            {
                GetHelper(itemsControl).IfNotNull(a => a.Dispose());
            }

            if ((bool)e.NewValue)
                SetHelper(itemsControl, new DisableSelectAllRoutedCommandHelper(itemsControl));
        }

        public class DisableSelectAllRoutedCommandHelper : IDisposable
        {
            ItemsControl owner;

            public DisableSelectAllRoutedCommandHelper(ItemsControl owner)
            {
                this.owner = owner;

                owner.AddHandler(CommandManager.PreviewCanExecuteEvent, new CanExecuteRoutedEventHandler(OnCanExecuteRoutedEvent));

            }

            private void OnCanExecuteRoutedEvent(object sender, CanExecuteRoutedEventArgs e)
            {
                // IfIs yields false when the command is not a RoutedCommand, so other command
                // types pass through untouched.
                if ((e.Command as RoutedCommand).IfIs((RoutedCommand a) => a.Name == "SelectAll", false) && e.OriginalSource == owner)
                {
                    e.ContinueRouting = true;
                    // Handled together with CanExecute false reports SelectAll as unavailable for
                    // this query.
                    e.Handled = true;
                    e.CanExecute = false;
                }
            }

            protected void Dispose(bool disposing)
            {
                // The disposing flag is not read; the handler is removed on every call.
                owner.RemoveHandler(CommandManager.PreviewCanExecuteEvent, new CanExecuteRoutedEventHandler(OnCanExecuteRoutedEvent));
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);

            }
        }
    }
}
