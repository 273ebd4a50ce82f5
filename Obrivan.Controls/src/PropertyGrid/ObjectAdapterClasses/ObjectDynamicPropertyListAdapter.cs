/*
 * Base for a property-grid list whose entries are dynamic property names. The names are merged
 * across all selected objects, filtered, and grouped into ordered categories of child adapters. On
 * each refresh, UpdateValue reconciles the existing category and child collections in place, index
 * by index. It keeps nodes that still match, replaces or inserts those that do not, and trims
 * leftovers. Subclasses supply the names, item adapters, categories and ordering through the
 * abstract and virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    public abstract class ObjectDynamicPropertyListAdapter<TPropName, TCat> : ObjectPropertyAdapter
        where TPropName : class
        where TCat : class
    {
        #region Fields

        private readonly ObjectDynamicPropertyListDescriptor descriptor;

        private ObservableCollection<ObjectDynamicPropertyCategoryAdapter<TCat>> categories;
        #endregion

        #region Constructor

        protected ObjectDynamicPropertyListAdapter(ObjectAdapter adapter, ObjectDynamicPropertyListDescriptor propDesc)
            : base(adapter, propDesc, false)
        {
            // The descriptor field must be set before UpdateValue, because CreateCategory reads
            // it. The base is passed false so it does not refresh early.
            descriptor = propDesc;
            UpdateValue();
        }
        #endregion

        #region Properties

        public override IEnumerable<IItemAdapter> Children
        {
            get { return categories; }
        }
        #endregion

        #region Methods
        
        public abstract ObjectItemAdapterBase CreateItemAdapter(TPropName propertyName);

        public abstract IEnumerable<TPropName> GetPropertyNames(object o);

        public virtual ObjectDynamicPropertyCategoryAdapter<TCat> CreateCategory(TCat name,
            ObservableCollection<ObjectItemAdapterBase> children, object style = null)
        {
            // A null category falls back to the descriptor's name.
            var catName = name == null ? descriptor.Name : name.ToString();

            // The list's own StyleKey is used only when the category name equals this adapter's
            // Name.
            style = style ?? (catName == Name ? StyleKey : null);

            return new ObjectDynamicPropertyCategoryAdapter<TCat>(ObjectAdapter, name, children, style);
        }

        public virtual bool IsPropertyBrowsable(TPropName property)
        {
            return true;
        }

        /// <summary>
        /// Intersects the property names of all selected objects. For example, {X, Y} and {Y, Z}
        /// give {Y}. A null object gives an empty set, which empties the result. With no objects at
        /// all, the result is an empty array.
        /// </summary>
        public virtual IEnumerable<TPropName> GetMergedPropertyNames()
        {
            var props = (IEnumerable<TPropName>) null;

            foreach (var obj in ObjectAdapter.Objects)
            {
                var objProps = obj == null ? Enumerable.Empty<TPropName>() : GetPropertyNames(obj);
                if (props == null)
                {
                    props = objProps;
                    continue;
                }
                // Join keeps the order of the running result and matches by the name's default
                // equality.
                props = props.Join(objProps, p => p, n => n, (p, n) => p);
            }

            // OrderBy is stable, so names with equal order indexes keep their merged order.
            var items =
                (from p in props ?? Enumerable.Empty<TPropName>() orderby GetDynamicPropertyOrderIndex(p) select p)
                    .ToArray();

            return items;
        }

        protected virtual int GetDynamicPropertyOrderIndex(TPropName propertyName)
        {
            return 0;
        }

        protected virtual TCat GetCatergory(TPropName propertyName)
        {
            return default(TCat);
        }

        /// <summary>
        /// Returns true when the child is a dynamic property adapter whose name differs from
        /// propName. UpdateValue removes such a child. Any other kind of child yields false and is
        /// kept.
        /// </summary>
        protected virtual bool IsDynamicPropertyMatch(ObjectItemAdapterBase prop, TPropName propName)
        {
            if (prop is ObjectDynamicPropertyAdapter<TPropName, TCat>)
            {
                return !EqualityComparer<TPropName>.Default.Equals(
                    ((ObjectDynamicPropertyAdapter<TPropName, TCat>) prop).DynamicPropertyName, propName);
            }
            return false;
        }

        protected override void UpdateValue()
        {
            if (categories == null)
            {
                categories = new ObservableCollection<ObjectDynamicPropertyCategoryAdapter<TCat>>();
            }

            // Browsable names are grouped by category key, which uses default equality. Hidden
            // categories are dropped, and the rest are sorted by order index.
            var cats =
                (from p in GetMergedPropertyNames().Where(p => IsPropertyBrowsable(p))
                    select new {p, catName = GetCatergory(p)}
                    into a
                    group a.p by a.catName
                    into g
                    where IsCategoryVisible(g.Key)
                    orderby GetCatOrderIndex(g.Key)
                    select g);

            var catIndex = 0;

            foreach (var descCat in cats)
            {
                // The existing category at this position, or null once past the end, in which case
                // a new one is appended.
                var cat = categories.ElementAtOrDefault(catIndex);
                if (cat == null)
                {
                    var children = new ObservableCollection<ObjectItemAdapterBase>(descCat.Select(CreateItemAdapter).Where(a => a != null));
                    categories.Add(CreateCategory(descCat.Key, children));
                }
                else
                {
                    // Categories are compared by reference, so keys must be the same instance
                    // between refreshes to be kept.
                    if (!ReferenceEquals(cat.CategryName, descCat.Key))
                    {
                        categories.RemoveAt(catIndex);
                        // Removing the mismatched category and creating the expected one in its
                        // place.
                        categories.Insert(catIndex, CreateCategory(descCat.Key,
                            new ObservableCollection<ObjectItemAdapterBase>(descCat.Select(CreateItemAdapter).Where(a => a != null))));
                        catIndex++;
                        continue;
                    }

                    // propIndex walks the existing children alongside the expected names.
                    var propIndex = 0;
                    foreach (var descProp in descCat)
                    {
                        var skipped = false;
                        // Removes differing children at this position until it finds the same name
                        // or a non-dynamic child, or runs off the end; at the end it appends a new
                        // adapter.
                        while (true)
                        {
                            var prop = cat.ChildrenInternal.ElementAtOrDefault(propIndex);
                            if (prop == null)
                            {
                                var newItemAdapter = CreateItemAdapter(descProp);
                                if (newItemAdapter == null)
                                {
                                    skipped = true;
                                    break;
                                }

                                cat.ChildrenInternal.Add(newItemAdapter);
                                break;
                            }
                            if (!IsDynamicPropertyMatch(prop, descProp))
                            {
                                break;
                            }
                            cat.ChildrenInternal.RemoveAt(propIndex);
                        }
                        // A name with no adapter takes no slot, so the index stays put.
                        if (!skipped)
                            propIndex++;
                    }
                    // Children left after the last expected name are removed.
                    while (cat.ChildrenInternal.ElementAtOrDefault(propIndex) != null)
                        cat.ChildrenInternal.RemoveAt(propIndex);
                }
                catIndex++;
            }
            while (categories.ElementAtOrDefault(catIndex) != null) categories.RemoveAt(catIndex);

            // Categories left after the last expected one have just been removed. The base refresh
            // then runs on the reconciled tree.
            base.UpdateValue();

            // An empty list hides this node.
            if (categories.Count == 0)
            {
                IsVisible = false;
            }
        }

        protected virtual int GetCatOrderIndex(TCat categoryInfo)
        {
            return 0;
        }

        protected virtual bool IsCategoryVisible(TCat categoryInfo)
        {
            return true;
        }
        #endregion
    }
}
