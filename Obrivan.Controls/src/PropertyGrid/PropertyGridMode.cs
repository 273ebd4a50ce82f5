/*
 * Holds one display mode of a property grid: resource dictionaries for property templates,
 * category templates and control styles, plus a collection of type adapters. Assigning the adapter
 * collection, or later adding adapters to it, sets each adapter's ParentMode to this mode.
 * GetTypeAdapter picks the adapter with the strongest nonzero support for a set of objects.
 * Template and style lookups try an explicit key first, then search by type through
 * GetItemFromDictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections;
using Obrivan.Utils;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;

namespace Obrivan.Controls.PropertyGrid
{
    public class PropertyGridMode 
    {
        public PropertyGridMode()
        {
            PropertyCategoryTemplates 
                = new ResourceDictionary();

            PropertyTemplates 
                = new ResourceDictionary();

            ControlStyles = new ResourceDictionary();

            // Assigned through the property rather than the field, so the CollectionChanged
            // handler is attached from the start.
            TypeAdapters 
                = new TypeAdapterCollection ();
        }

        private void TypeAdapters_CollectionChanged(
            object sender, 
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only added items are given a ParentMode; removed adapters keep whatever ParentMode
            // they had.
            if (e.NewItems != null)
                e.NewItems.OfType < ITypeAdapter > ().ForEach(
                    t => t.ParentMode = this);
        }

        public ResourceDictionary PropertyTemplates { get; set; }

        public ResourceDictionary PropertyCategoryTemplates { get; set; }

        public ResourceDictionary ControlStyles { get; set; }


        public string ModeName { get; set; }

        public Type Type { get; set; }

        private TypeAdapterCollection typeAdapters;

        public TypeAdapterCollection TypeAdapters
        {
            get
            {
                return typeAdapters;
            }
            set
            {
                // Detaching from the old collection stops its later additions from being parented
                // to this mode.
                if (typeAdapters != null)
                {
                    typeAdapters.CollectionChanged 
                        -= TypeAdapters_CollectionChanged;
                }

                typeAdapters = value.AssertParameterNotNull("value");


                typeAdapters.CollectionChanged 
                    += TypeAdapters_CollectionChanged;

                // Adapters already in the new collection are parented here, because
                // CollectionChanged only reports additions made after this point.
                this.TypeAdapters
                    .ForEach
                    (ta => ta.ParentMode = this);
            }
        }


        public virtual ITypeAdapter GetTypeAdapter (
            IEnumerable<Object> objs)
        {
            // Adapters reporting 0 are dropped and the highest level wins. For example, levels 0,
            // 2 and 5 select the adapter with 5. OrderByDescending is stable, so a tie goes to the
            // adapter that comes first in the collection. The result is null when no adapter
            // supports the objects.
            return (
                from ta in this.TypeAdapters
                select new {ta, levelOfSupport = ta.GetLevelOfSupport (objs)}
            )
                .Where (a=>a.levelOfSupport != 0)
                .OrderByDescending (a=>a.levelOfSupport)
                .Select (a=>a.ta)
                .FirstOrDefault ();
        }

        
        public virtual DataTemplate GetDataTemplate (
            IItemAdapter propAdapter)
        {          
            return GetPropertyTemplate (propAdapter);
        }

        protected virtual DataTemplate GetPropertyTemplate(
            IItemAdapter itemAdapter)
        {
            // A template supplied by the adapter itself takes precedence over every dictionary
            // lookup. A null template falls through to those lookups.
            DataTemplate ret = itemAdapter.IfIs<IDataTemplateProvider,DataTemplate>
                (a=>a.DataTemplate, null);

            if (ret != null) return ret;

            ret = itemAdapter.TemplateKey == null
                  ? null
                  : PropertyTemplates[itemAdapter.TemplateKey] as DataTemplate;


            // The type-based fallback applies only to ObjectPropertyAdapter. Any other adapter
            // gets only the key-based result, which may be null.
            var adapter = itemAdapter as ObjectAdapterClasses.ObjectPropertyAdapter;

            if (adapter == null)
            {
                return ret;
            }


            // The search order is the keyed template, then the ValueType's hierarchy, then a
            // template keyed by object itself.
            return ret ??
                GetItemFromDictionary <DataTemplate>(
                    PropertyTemplates, 
                    adapter.ValueType)
                ?? 
                GetItemFromDictionary<DataTemplate>(
                    PropertyTemplates, typeof(object));
        }


        private T GetItemFromDictionary <T> (
            ResourceDictionary dic, 
            Type type) where T : class
        {
            var originalType = type;
            // The loop stops before reaching object, so object is only checked when it is the type
            // passed in. That is why GetPropertyTemplate asks for it separately. For List<int>,
            // the loop checks List<int>, then List<>, then stops at object.
            do
            {
                T ret = dic[type] as T;

                if (ret != null)
                    return ret;

                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    ret = GetItemFromDictionary<T>(
                            dic, type.GetGenericTypeDefinition());

                    if (ret != null)
                        return ret;
                }

                type = type.BaseType;

            } while (type != null && type != typeof(object));


            // Interfaces are searched only after the whole class chain has failed, in the reverse
            // of the order returned by GetInterfaces.
            foreach (var intf in originalType.GetInterfaces().Reverse())
            {

                T ret = dic[intf] as T;

                if (ret != null)
                    return ret;

                if (intf.IsGenericType && !intf.IsGenericTypeDefinition)
                {
                    ret = GetItemFromDictionary<T>(
                            dic, intf.GetGenericTypeDefinition());

                    if (ret != null)
                        return ret;
                }
            }

            return null;
        }

        public Style GetControlStyle (IItemAdapter iItemAdapter)
        {                       
            ObjectItemAdapterBase adapter
                = iItemAdapter.SafeCast<ObjectItemAdapterBase>(
                        "Grid mode is only supports adapters derived from ObjectItemAdapterBase");
                        

            Style ret;

            if (adapter.StyleKey != null)
            {
                ret = ControlStyles[adapter.StyleKey] as Style;

                if (ret != null)
                    return ret;
            }

            // The search uses the adapter's own runtime type and its bases, not the type of the
            // property value.
            ret = GetItemFromDictionary<Style>(ControlStyles, adapter.GetType());

            if (ret != null)
                return ret;

            // This is the last resort when neither the style key nor the adapter's type hierarchy
            // yields a Style. It can return null.
            return ControlStyles[""] as Style;
        }

    }
}
