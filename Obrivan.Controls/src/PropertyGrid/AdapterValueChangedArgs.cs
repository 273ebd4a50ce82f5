/*
 * Event data for property grid value edits. The changing form can be cancelled with a message, and
 * the changed form reports the object adapter, the item adapters and the new values.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Obrivan.Controls.PropertyGrid
{
    public class AdapterValueChangingArgs : CancelEventArgs
    {
        public IObjectAdapter ObjectAdapter { get; set; }
        public IEnumerable<IItemAdapter> ItemAdapters { get; set; }
        public IEnumerable<object> NewValues { get; set; }
        public string CancelMessage { get; set; }
    }

    public class AdapterValueChangedArgs : CancelEventArgs
    {
        public IObjectAdapter ObjectAdapter { get; set; }
        public IEnumerable<IItemAdapter> ItemAdapters { get; set; }
        public IEnumerable<object> NewValues { get; set; }
    }
}
