using System;
using System.Windows.Media;

namespace Obrivan.Core {
    /// <summary>
    /// Generic listviewmodelitem that is used to display in a database property grid
    /// </summary>
    public class GenericListViewModelItem<T>:ListViewModelItem<T> {
        bool _visible;
        ImageSource _icon;
        string _description;

        /// <summary>
        /// Constructs a default GenericListViewModelItem based around the given value / header
        /// </summary>
        /// <param name="value">Object value to display</param>
        /// <param name="header">How to display the object</param>
        public GenericListViewModelItem(T value,string header):base(value) {
            // Header can only be set from subclasses, which is why it is set here rather than
            // passed to the base.
            Header = header;
        }

        /// <summary>
        /// Indicates if this item is visible
        /// </summary>
        public bool IsVisible {
            get {
                return _visible;
            }
            set {
                // Defaults to false, so a newly constructed item is not visible until this is set.
                _visible = value;
            }
        }

        /// <summary>
        /// Gets the icon to show off in grids
        /// </summary>
        public ImageSource Icon {
            get {
                return _icon;
            }
            set {
                _icon = value;
            }
        }

        /// <summary>
        /// Gets the description to show off in grids
        /// </summary>
        public string Description {
            get {
                return _description;
            }
            set {
                _description = value;
            }
        }

        /// <summary>
        /// Checks if this item is valid. Invalid items can't be selected in comboboxes or the grid.
        /// </summary>
        public virtual bool IsValid
        {
            get {
                // Always true here; subclasses override it to mark items that can't be selected.
                return true;
            }
        }
    }
}
