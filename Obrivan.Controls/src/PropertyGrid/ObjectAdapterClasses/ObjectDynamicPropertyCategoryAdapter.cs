using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    /// <summary>
    /// Category node whose children are a collection supplied by the caller. The collection is held
    /// by reference and returned as-is by CreateChildren. Edits made through ChildrenInternal, such
    /// as those done by the list adapter's refresh, therefore reach the shown children with no
    /// rebuild. The name is the category object's ToString, and is null for a null category. The
    /// node starts expanded and never supplies a template key.
    /// </summary>
    public class ObjectDynamicPropertyCategoryAdapter<TCat> : ObjectCategoryAdapter
        where TCat : class
    {
        #region Fields

        private readonly ObservableCollection<ObjectItemAdapterBase> children;
        private readonly object styleKey;
        private string nameInternal;

        private TCat categryName;
        private bool isExpanded;

        #endregion

        #region Constructor

        public ObjectDynamicPropertyCategoryAdapter(ObjectAdapter objAdapter, TCat categoryName,
            ObservableCollection<ObjectItemAdapterBase> children, object style = null)
            : base(objAdapter, null)
        {
            CategryName = categoryName;
            // A null category gives a null name. Subclasses can replace the name through
            // NameInternal.
            NameInternal = categoryName == null ? null : categoryName.ToString();
            this.children = children;
            styleKey = style;
            IsExpanded = true;
        }
        #endregion

        #region Properties

        protected string NameInternal
        {
            get => nameInternal;
            set => nameInternal = value;
        }

        public override string Name
        {
            get { return NameInternal; }
        }

        public TCat CategryName
        {
            get => categryName;
            private set => categryName = value;
        }

        public override object StyleKey
        {
            get { return styleKey; }
        }

        public override object TemplateKey
        {
            get { return null; }
        }

        public override bool IsExpanded
        {
            get => isExpanded;
            set => isExpanded = value;
        }

        #endregion

        protected internal ObservableCollection<ObjectItemAdapterBase> ChildrenInternal
        {
            get { return children; }
        }

        protected override IEnumerable<IItemAdapter> CreateChildren()
        {
            return children;
        }
    }
}
