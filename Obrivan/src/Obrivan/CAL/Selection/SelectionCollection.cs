using System.Collections.Generic;

namespace Obrivan.CAL.Selection
{
    public partial class SelectionBase<T>
    {
        public partial class SelectionCollection
        {
            /// <summary>
            /// Replaces the whole selection with the one item (none for null), announced as one
            /// change.
            /// </summary>
            public void Reset(T item)
            {
                using (parent.DisableNotification())
                {
                    Clear();
                    Add(item);
                }
            }
        }
    }
}
