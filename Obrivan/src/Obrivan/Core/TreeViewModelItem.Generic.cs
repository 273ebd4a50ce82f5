using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;

using System.Collections;

namespace Obrivan.Core {
    /// <summary>
    /// To be placed in a ViewModel's children collection
    /// </summary>
    public abstract class TreeViewModelItem<T>:TreeViewModelItem where T:class{
        /// <summary>
        /// The typed delegate as given by the caller; the base keeps a wrapper that casts the
        /// object value to T.
        /// </summary>
        Func<T, IEnumerable<ViewModelItem>> children;

        protected TreeViewModelItem(T value):base(value) {
            // The null check runs after the base constructor has already stored the value.
            if (value == null) {
                throw new ArgumentNullException("value");
            }
        }

        /// <summary>
        /// Gets the viewmodel this instance belongs to, or null, if it does not belong to a viewmodel
        /// </summary>
        [AutoInvalidate(false)]
        public new ITreeViewModel<T> ViewModelOwner {
            get {
                return (ITreeViewModel<T>)base.ViewModelOwner;
            }
        }

        /// <summary>
        /// Get's the value that this viewmodel wraps
        /// </summary>
        [AutoInvalidate(false)]
        public new T Value {
            get { return (T)base.Value; }
            protected set {
                base.Value = value;
            }
        }

        /// <summary>
        /// Called when need to retreive the list of child nodes
        /// </summary>
        [AutoInvalidate(false)]
        public new Func<T, IEnumerable<ViewModelItem>> Children {
            get {
                return children; 
            }
            set {
                if (value == null) {
                    base.Children = null;
                    children = null;
                }else {
                    // The base delegate casts its argument to T, so it throws if called with a
                    // value that is not a T.
                    base.Children = o => value((T)o);
                    children = value;
                }
            }
        }
    }

}
