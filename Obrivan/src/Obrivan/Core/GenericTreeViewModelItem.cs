/*
 * Wraps a reference-type value as a tree node and adds header text, a visibility flag, an icon and
 * a description. The header comes from CustomHeader when one is set, and otherwise from the
 * value's ToString.
 */
using System;
using System.Windows.Media;
using Obrivan.Dependency;

namespace Obrivan.Core
{
    public class GenericTreeViewModelItem<T> : TreeViewModelItem<T> where T : class
    {
        private Func<T, string> _customHeader;
        private bool _isVisible;
        private ImageSource _icon;
        private string _description;

        public GenericTreeViewModelItem(T value)
            : base(value)
        {
            // Nodes start visible, because the bool field would otherwise default to false.
            IsVisible = true;
        }

        public Func<T, string> CustomHeader
        {
            get
            {
                return _customHeader;
            }
            set
            {
                _customHeader = value;
            }
        }

        public override string Header
        {
            get
            {
                // With no CustomHeader set, a null Value makes this throw. With one set, a null
                // Value is passed to it as is.
                return CustomHeader != null ? CustomHeader(Value) : Value.ToString();
            }
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
            }
        }

        public ImageSource Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        /// <summary>
        /// This always returns true here; derived classes may override it to report their own
        /// validity.
        /// </summary>
        public virtual bool IsValid
        {
            get { return true; }
        }
    }
}
