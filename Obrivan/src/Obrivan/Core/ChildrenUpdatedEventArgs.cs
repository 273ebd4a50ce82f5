using System;
using System.Collections.Generic;

namespace Obrivan.Core
{
    /// <summary>
    ///     Содержит данные о произошедших с ViewModelItem изменениях
    /// </summary>
    public class ChildrenUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Either list may be null, so handlers must check before enumerating.
        /// </summary>
        public IEnumerable<ViewModelItem> Added { get; set; }

        public IEnumerable<ViewModelItem> Removed { get; set; }
    }
}
