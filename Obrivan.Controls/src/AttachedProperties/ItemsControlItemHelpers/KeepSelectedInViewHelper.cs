/*
 * Brings a list item container into view whenever the ViewModelItem behind it becomes selected and
 * is the last entry in its owner's SelectedItems. The helper subscribes to the item's
 * PropertyChanged, and to DataContextChanged so that subscription follows the data context. It
 * also subscribes to the virtualizing panel's clean-up event, which disposes the helper when the
 * container is cleaned up. The scroll is queued on the dispatcher at ApplicationIdle rather than
 * done at once, and subclasses add their own selection hooks through the two virtual methods.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Obrivan.Core;

namespace Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers
{
    using System.Windows;
    using System.Windows.Controls;

    class KeepSelectedInViewHelper<T> : IDisposable where T : FrameworkElement
    {
        private readonly T uiItem;

        /// <summary>
        /// Empty here; it is called from the constructor, so an override runs before the derived
        /// constructor's body.
        /// </summary>
        public virtual void HookupSelectionEvents(T item)
        {
        }

        public virtual void UnHookupSelectionEvents(T item)
        {
        }

        public KeepSelectedInViewHelper(T uiItem)
        {
            this.uiItem = uiItem;
            // A virtualized container can be cleaned up and reused for another item, so the helper
            // detaches itself then.
            VirtualizingStackPanel.AddCleanUpVirtualizedItemHandler(uiItem, this.OnUIViewCleanup);
            uiItem.DataContextChanged += UI_DataContextChanged;
            AddDataContextLister(uiItem);
            HookupSelectionEvents(uiItem);
            if (uiItem.DataContext is ViewModelItem)
            {
                //During this ctor the ViewModelOwner parent is not set yet it is assigned later we need to invoke later for all that to get setup before we bring to view.

                DelayedBringIntoView();
            }

        }

        public void OnUIViewCleanup(object sender, CleanUpVirtualizedItemEventArgs e)
        {
            Dispose();
        }

        private void KeepSelectedInView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var vmi = sender as ViewModelItem;

            // The event args are compared by reference with the shared IsSelectedProperty
            // instance, so only notifications raised with it count; the data context check drops
            // events from an item this container no longer shows.
            if (e == ViewModelItem.IsSelectedProperty && vmi != null && vmi.IsSelected && uiItem.DataContext == vmi)
            {
                DelayedBringIntoView();
            }
        }

        public void DelayedBringIntoView()
        {
            var vmi = uiItem.DataContext as ViewModelItem;

            // Without a view model item there is nothing to track, so the helper detaches itself.
            // A missing owner is checked again once the delayed call runs.
            if (vmi == null)
            {
                Dispose();
                return;
            }

            uiItem.Dispatcher.BeginInvoke(new Action(() =>
                                                         {
                                                             if (vmi.ViewModelOwner == null)
                                                                 return;

                                                             // With a multi-selection only the most recently
                                                             // added selected item is brought into view, so
                                                             // selecting several items does not scroll to each
                                                             // one.
                                                             if (vmi.IsSelected && vmi.ViewModelOwner.SelectedItems.LastOrDefault() == vmi)
                                                             {
                                                                 uiItem.BringIntoView();
                                                             }

                                                         }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[0]);
        }
        public void Dispose()
        {
            // Undoes each subscription made in the constructor; DelayedBringIntoView also calls
            // this when the data context is not a ViewModelItem.
            VirtualizingStackPanel.RemoveCleanUpVirtualizedItemHandler(uiItem, this.OnUIViewCleanup);
            RemoveDataContextLister(uiItem);
            uiItem.DataContextChanged -= UI_DataContextChanged;
            UnHookupSelectionEvents(uiItem);
        }

        private void UI_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Removing before adding keeps the handler from being attached twice to one view model
            // item.
            RemoveDataContextLister((T)sender);
            AddDataContextLister((T)sender);
        }

        void AddDataContextLister(T sender)
        {
            var vmi = sender.DataContext as ViewModelItem;

            if (vmi != null)
            {
                vmi.PropertyChanged += KeepSelectedInView_PropertyChanged;
            }
        }

        void RemoveDataContextLister(T sender)
        {
            var vmi = sender.DataContext as ViewModelItem;

            if (vmi != null)
            {
                vmi.PropertyChanged -= KeepSelectedInView_PropertyChanged;
            }
        }
    }
}
