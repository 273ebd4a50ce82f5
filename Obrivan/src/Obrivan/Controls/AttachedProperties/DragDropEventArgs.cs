/*
 * Carries the DataObject and DragDropInfo of a drag that is about to start, for OnDragBegin
 * subscribers; both values are set only by the constructor.
 */
using System;
using System.Windows;
using Obrivan.Core.DragDropUtil;

namespace Obrivan.Controls.AttachedProperties
{
    public class DragDropEventArgs : EventArgs
    {
        public DragDropEventArgs(DataObject dataObject, DragDropInfo dragDropInfo)
        {
            DragDropInfo = dragDropInfo;
            DataObject = dataObject;
        }

        private DataObject dataObject;
        public DataObject DataObject
        {
            get { return dataObject; }
            private set { dataObject = value; }
        }

        private DragDropInfo dragDropInfo;
        public DragDropInfo DragDropInfo
        {
            get { return dragDropInfo; }
            private set { dragDropInfo = value; }
        }
    }
}
