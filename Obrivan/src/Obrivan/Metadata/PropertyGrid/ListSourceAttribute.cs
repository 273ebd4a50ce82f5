/*
 * Base for attributes that supply the choices a property-grid list offers, with each value wrapped
 * as a list item and an optional empty choice placed first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Obrivan.Utils;

namespace Obrivan.Metadata.PropertyGrid
{
    public abstract class ListSourceAttribute : Attribute
    {
        public string DependentProperties { get; set; }
        public bool AllowEmpty { get; set; }
        public bool AllowEditBrowse { get; set; }

        protected ListSourceAttribute()
        {
            // Edit and browse is on by default, and subclasses or attribute syntax can turn it
            // off.
            AllowEditBrowse = true;
        }

        public abstract System.Collections.IEnumerable GetValues(object owner);
        
        protected IEnumerable<Core.ListViewModelItem<object>> WrapValues(IEnumerable values)
        {
            // The sequence is built lazily. The empty choice comes first and is yielded even when
            // values is null, so a null source with AllowEmpty set gives a single empty item.
            if(AllowEmpty) yield return new Core.ListViewModelItem<object>(null);
            if (values != null)
            {
                foreach (object item in values)
                {
                    yield return new Core.ListViewModelItem<object>(item);
                }
            }
        }
    }
}
