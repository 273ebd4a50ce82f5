using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows.Threading;

namespace Obrivan.Core.DragDropUtil
{
    /// <summary>
    /// Provides information about the Drag&Drop operation.
    /// </summary>
    public class DragDropInfo : DependencyObject
    {
        #region Private fields

        /// <summary>
        /// Null means the getter falls back to Data.
        /// </summary>
        IEnumerable<object> multipleData;
        EventHandler<DragCompletedEventArgs> dragCompleted;
        object data;
        object target;
        object source;
        object customInfo;
        DropTargetLocation location;
        DragDropOperation operation;
        bool accepted;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DragDropInfo" /> class.
        /// </summary>
        public DragDropInfo()
        {
            // New instances start with both the Default and Move flags set.
            this.Operation = DragDropOperation.Default | DragDropOperation.Move;
        }

        /// <summary>
        /// Gets the data on which the Drag&Drop operation is performed.
        /// </summary>
        /// <value>The data of this <see cref="DragDropInfo" />.</value>
        public object Data
        {
            get { return this.data; }
            set { this.data = value; }
        }

        /// <summary>
        /// The list of the data on which the Drag&Drop operation is performed.
        /// </summary>
        public IEnumerable<object> MultipleData
        {
            // Never returns null. When no list was set, this yields Data as a single item, or an
            // empty array when Data is null too.
            get
            { return this.multipleData ?? (Data != null ? new[] { this.Data } : new object[0]); }
            set
            {
                this.multipleData = value;
                if (value != null)
                {
                    // An empty sequence sets Data to null. A null value leaves Data as it was.
                    // Setting Data later does not clear the stored list, so the getter keeps
                    // returning it.
                    this.Data = value.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Gets the object on which the 'Drop' occured.
        /// </summary>
        /// <value>The target of this <see cref="DragDropInfo" />.</value>
        public object Target
        {
            get { return this.target; }
            set { this.target = value; }
        }

        /// <summary>
        /// Gets the source of the drop.
        /// </summary>
        /// <value>The source of this <see cref="DragDropInfo" />.</value>
        public object Source
        {
            get { return this.source; }
            set { this.source = value; }
        }

        /// <summary>
        /// Gets a custom object provided by the <see cref="IDragSource" />.
        /// </summary>
        /// <value>The custom info.</value>
        public object CustomInfo
        {
            get { return this.customInfo; }
            set { this.customInfo = value; }
        }

        /// <summary>
        /// Gets the location indicating where the source is being dropped.
        /// </summary>
        /// <value>The location.</value>
        public DropTargetLocation Location
        {
            get { return this.location; }
            // Only code in this assembly can set the drop location.
            internal set { this.location = value; }
        }

        /// <summary>
        /// Gets or sets the type of drag-drop operation.
        /// </summary>
        /// <value>The drag drop operation.</value>
        public DragDropOperation Operation
        {
            get { return this.operation; }
            set { this.operation = value; }
        }

        /// <summary>
        /// Occurs when [drag completed].
        /// </summary>
        public event EventHandler<DragCompletedEventArgs> DragCompleted
        {
            add { this.dragCompleted += value; }
            remove { this.dragCompleted -= value; }
        }

        /// <summary>
        /// Raises the drag completed.
        /// </summary>
        internal void RaiseDragCompleted()
        {
            // With no subscribers this does nothing.
            if (this.dragCompleted != null)
            {
                // The args copy IsDragAccepted at the moment this is raised, so the flag must be
                // set before calling this method.
                this.dragCompleted(this, new DragCompletedEventArgs { IsDragAccepted = this.IsDragAccepted });
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the source was accepted for the drag drop.
        /// </summary>
        /// <value><c>true</c> if this instance is drag accepted; otherwise, <c>false</c>.</value>
        public bool IsDragAccepted
        {
            get { return this.accepted; }
            set { this.accepted = value; }
        }

    }
}
