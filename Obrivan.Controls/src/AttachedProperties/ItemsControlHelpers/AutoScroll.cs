/*
 * Keeps an ItemsControl scrolled to its last item while a bool attached property is true, and can
 * switch that property off again when the user scrolls by hand. OnPropertyChanged creates one
 * AutoScrollHelper per control when the value turns true, stores it in a private attached
 * property, and disposes it when the value leaves true. The helper listens for ItemsSource
 * replacement and for collection changes of the current source. Each of these scrolls to the end,
 * through a ScrollViewer found in the visual tree or else by bringing the last realized container
 * into view. A flag and a timestamp, set just before each programmatic scroll, let the
 * ScrollChanged handler tell its own scrolls apart from manual ones.
 */
using System;
using System.Collections.Specialized;
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ItemsControlHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    class AutoScroll : PropertyHelpersBase<ItemsControl>
    {
        /// <summary>
        /// Per-control slot for the live helper, so a later change of the flag can find and dispose
        /// the helper it created.
        /// </summary>
        private static readonly DependencyProperty HelperProperty = DependencyProperty.RegisterAttached("Helper", typeof(AutoScrollHelper), typeof(AutoScroll), new PropertyMetadata(null));

        private static AutoScrollHelper GetHelper(DependencyObject obj)
        {
            return (AutoScrollHelper)obj.CheckedGetValue(HelperProperty);
        }

        private static void SetHelper(DependencyObject obj, AutoScrollHelper value)
        {
            obj.CheckedSetValue( HelperProperty, value);
        }

        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listView = CheckAndCast(d);

            // true.Equals counts a null or non-bool value as off instead of casting. The old
            // helper is disposed before a new one is made, so each control keeps one set of
            // handlers.
            if (true.Equals(e.OldValue))
            {
                var helper = GetHelper(d);
                if (helper != null)
                {
                    helper.Dispose();
                }
            }

            // The helper is given the owning property so it can set that same property to false on
            // a manual scroll.
            if (true.Equals(e.NewValue))
                SetHelper(d, new AutoScrollHelper(listView, e.Property));
        }

        class AutoScrollHelper : IDisposable
        {
           private  readonly ItemsControl itemsControl;
            INotifyCollectionChanged oldItemsSource;
            /// <summary>
            /// Set right before each programmatic scroll so the ScrollChanged it causes is not
            /// taken for the user's.
            /// </summary>
            private bool waitingForEvent;
            private DateTime lastAutoScroll = DateTime.MinValue;
            private readonly DependencyProperty sourceProperty;

            public AutoScrollHelper(ItemsControl itemsControl, DependencyProperty sourceProperty)
            {
                this.sourceProperty = sourceProperty;
                this.itemsControl = itemsControl;
                itemsControl.AddDependencyPropertyChangeHandler(l => l.ItemsSource, OnItemsSourceChanged);
                itemsControl.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(listBox_ScrollChanged));
                // Called once by hand so an ItemsSource already set at attach time is hooked and
                // the view starts at the end.
                OnItemsSourceChanged(null, null);
            }

            private void listBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
            {
                // Scroll events without vertical movement never disable auto-scroll.
                if (Math.Abs(e.VerticalChange) < float.Epsilon)
                    return;

                // Only controls that opt in through DisableAutoScrollOnManualScroll lose
                // auto-scroll on manual scrolling.
                if(!AttachedProperties.ItemsControl.GetDisableAutoScrollOnManualScroll(this.itemsControl))
                    return;

                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

                dispatcher.BeginInvoke(
                    new Action(
                        () =>
                            {
                                // An event while a programmatic scroll is pending, or within 100
                                // ms of the last one, is treated as our own, and the flag is
                                // cleared so the next event is judged afresh; e.g. auto-scroll at
                                // t=0 and this check at t=40 ms is ignored.
                                if (waitingForEvent || (DateTime.Now - lastAutoScroll).TotalMilliseconds < 100)
                                {
                                    waitingForEvent = false;
                                    return;
                                }

                                // Turning the owning property off runs OnPropertyChanged, which
                                // disposes this helper.
                                itemsControl.CheckedSetValue(sourceProperty, false);
                            }));
            }

            private void OnItemsSourceChanged(object sender, EventArgs e)
            {
                // A source that raises no collection changes is not subscribed, but the view still
                // scrolls once below.
                var newNotifyCollectionChanged = itemsControl.ItemsSource as INotifyCollectionChanged;
                if (oldItemsSource != null)
                {
                    oldItemsSource.CollectionChanged -= itemsSource_CollectionChanged;
                }

                if (newNotifyCollectionChanged != null)
                {   
                    newNotifyCollectionChanged.CollectionChanged += itemsSource_CollectionChanged;
                    oldItemsSource = newNotifyCollectionChanged;
                }

                InvokeScrollToEnd();
            }


            private void itemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                InvokeScrollToEnd();
            }

            private void InvokeScrollToEnd()
            {
                // Before the template is applied no ScrollViewer exists, so the container-based
                // paths below are used.
                var viewer = GetScrollViewer(itemsControl);
                if (viewer != null)
                {
                    waitingForEvent = true;
                    lastAutoScroll = DateTime.Now;
                    // Scrolls to the bottom of the content in both pixel- and item-based scrolling.
                    viewer.ScrollToBottom();
                }
                else if (itemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    ScrollToEnd();
                }
                else
                {
                    // Containers are not ready yet, so the scroll waits for the generator; the
                    // handler removes itself once it has scrolled.
                    itemsControl.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
                }
            }

            private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
            {
                if (itemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    itemsControl.ItemContainerGenerator.StatusChanged -= ItemContainerGenerator_StatusChanged;
                    ScrollToEnd();
                }
            }

            /// <summary>
            /// Tests each child as soon as it is pushed and returns the first ScrollViewer met; the
            /// starting element itself is never tested, and null means the tree holds none.
            /// </summary>
            private static ScrollViewer GetScrollViewer(DependencyObject listView)
            {
                var traversalStack = new System.Collections.Generic.Stack<DependencyObject>();
                traversalStack.Push(listView);

                while(traversalStack.Count != 0)
                {
                    var depObj = traversalStack.Pop();
                    var count = VisualTreeHelper.GetChildrenCount(depObj);
                    for (var i = 0; i < count; i++)
                    {
                        var child = VisualTreeHelper.GetChild(depObj, i);
                        traversalStack.Push(child);
                        var listBoxScrollViewer = child as ScrollViewer;
                        if (listBoxScrollViewer != null)
                            return listBoxScrollViewer;
                    }
                }

                return null;
            }

            private void ScrollToEnd()
            {
                try
                {
                    var generator = itemsControl.ItemContainerGenerator;
                    FrameworkElement item = null;
                    // Walks back from the last item to one that has a container, since virtualized
                    // items may have none; with 5 items it tries positions 4, 3, 2 and 1, and with
                    // fewer than two items nothing scrolls.
                    var index = 1;
                    while (item == null && index < itemsControl.Items.Count)
                    {
                        item = generator.ContainerFromIndex(itemsControl.Items.Count - index) as FrameworkElement;
                        index++;
                    }
                    if (item != null)
                    {
                        waitingForEvent = true;
                        lastAutoScroll = DateTime.Now;
                        item.BringIntoView();
                    }
                }
                catch (Exception)
                {
                    //This is ok.
                }
            }

            public void Dispose()
            {
                // Fresh delegates still remove the originals, since delegate equality compares
                // target and method.
                itemsControl.RemoveDependencyPropertyChangeHandler(l => l.ItemsSource, OnItemsSourceChanged);
                itemsControl.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(listBox_ScrollChanged));
                if (oldItemsSource != null)
                {
                    oldItemsSource.CollectionChanged -= itemsSource_CollectionChanged;
                }
            }
        }
    }
}
