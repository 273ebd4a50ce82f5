using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace Obrivan.Controls.Logging
{
    /// <summary>
    /// The event arguments for all tab events
    /// </summary>
    public class TabItemEventArgs : EventArgs
    {
        /// <summary>
        /// Event constructor
        /// </summary>
        /// <param name="item">The tab item that the event pertains to</param>
        public TabItemEventArgs(TabItem item)
        {
            // The private setter means the item is set only here and stays fixed for the event. A
            // null item is stored as given.
            this.TabItem = item;
        }

        /// <summary>
        /// The tab item that the event pertains to
        /// </summary>
        public TabItem TabItem { get; private set; }
    }

    /// <summary>
    /// The event arguments for all tab events that are cancelable
    /// </summary>
    public class TabItemCancelEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Event constructor
        /// </summary>
        /// <param name="item">The tab item that the event pertains to</param>
        public TabItemCancelEventArgs(TabItem item)
        {
            // Cancel, inherited from CancelEventArgs, starts false. Handlers set it to true to ask
            // that the tab action not go ahead.
            this.TabItem = item;
        }

        /// <summary>
        /// The tab item that the event pertains to
        /// </summary>
        public TabItem TabItem { get; private set; }
    }
}
