using Obrivan.Utils;

namespace Obrivan.Core {
    /// <summary>
    /// A ValueViewModel used when in a list
    /// </summary>
    public class ListViewModelItem<T>:ViewModelItem {
        /// <summary>
        /// Stays null unless a subclass sets it through the protected setter.
        /// </summary>
        string _header;

        /// <summary>
        /// Constructs a ListViewModelItem based on a certain value
        /// </summary>
        /// <param name="value"></param>
        public ListViewModelItem (T value) {
            // Notifications are off while the initial value is assigned, so constructing an item
            // raises no change event.
            using (IsNotificationEnabled.BeginValueScope(false) ){
                this.Value = value;
            }
        }
        
        /// <summary>
        /// Gets the default string representation of this object
        /// </summary>
        public virtual string Header
        {
            get {
                return _header;
            }
            protected set {
                _header = value;
            }
        }

        /// <summary>
        /// Get's the value that this viewmodel wraps
        /// </summary>
        [AutoInvalidate(false)]
        public T Value {
            // The cast throws if base.Value was set to something other than a T.
            get { return (T)base.Value; }
            protected set {
                base.Value = value;
            }
        }

        /// <summary>
        /// Gets the viewmodel this instance belongs to, or null, if it does not belong to a viewmodel
        /// </summary>
        public IListViewModel<T> ViewModelOwner {
            get {
                // Throws an invalid cast if the owner is not an IListViewModel<T>.
                return (IListViewModel<T>)base.ViewModelOwner;
            }
        }
    }
}
