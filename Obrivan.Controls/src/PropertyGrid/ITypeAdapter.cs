using System;
using System.Collections.Generic;

namespace Obrivan.Controls.PropertyGrid
{
    /// <summary>
    /// Builds the adapters and descriptors for the objects of the types it supports; a
    /// PropertyGridMode picks the adapter with the highest level of support.
    /// </summary>
    public interface ITypeAdapter
    {
        /// <summary>
        /// The mode whose TypeAdapters hold this adapter.
        /// </summary>
        PropertyGridMode ParentMode { get; set; }

        /// <summary>
        /// 0 when the objects are not supported; higher values win.
        /// </summary>
        int GetLevelOfSupport(IEnumerable<object> objs);

        int GetLevelOfSupport(IEnumerable<Type> types);

        IObjectAdapter GetAdapter(IEnumerable<object> objs);

        IItemDescriptor GetObjectDescriptors(IEnumerable<object> objs, string displayMode);
    }
}
