/*
 * Reports whether the drop target accepted the finished drag.
 */
using System;

namespace Obrivan.Core.DragDropUtil
{
    public class DragCompletedEventArgs : EventArgs
    {
        private Boolean isDragAccepted;

        public Boolean IsDragAccepted
        {
            get { return isDragAccepted; }
            set { isDragAccepted = value; }
        }
    }
}
