using System;
using System.Collections.Generic;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses;

namespace Obrivan.Controls.PropertyGrid.DepObjectAdapter
{
    public class DepObjectAdapter : ObjectAdapter
    {
        /// <summary>
        /// Creates an instance of the <see cref="DepObjectAdapter"/> based on the value, specified by the <paramref name="parentAdapter"/>. This value may also be null, if
        /// this adapter is a root adapter and has no parent adapter or value.
        /// </summary>
        /// <param name="parentAdapter"></param>
        /// <param name="objects"></param>
        /// <param name="typeAdapter"></param>
        /// <param name="isChildAdapter"></param>
        public DepObjectAdapter(IObjectAdapter parentAdapter, IEnumerable<object> objects, ObjectTypeAdapter typeAdapter, bool isChildAdapter,
            ObjectPropertyCommandManager cmdManager, Type commonType, ObjectFavouritePropertiesManager favManager = null)
            : base(parentAdapter, objects, typeAdapter, isChildAdapter, cmdManager, commonType, favManager)
        {
        }

        /// <summary>
        /// Dependency property list adapters always count as favourites, ahead of the base rules,
        /// so they cannot be hidden in the favourites view.
        /// </summary>
        protected override bool IsMandatoryFavourite(ObjectItemAdapterBase child)
        {
            if (child is DepPropertyListAdapter)
                return true;

            // All other children fall back to the base rules: uninitialised complex properties,
            // categories and dynamic property lists.
            return base.IsMandatoryFavourite(child);
        }
    }
}
