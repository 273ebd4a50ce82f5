/*
 * Default visibility policy: every property counts as visible and editable, whether asked by
 * adapter or by type and property name; the arguments are ignored.
 */
#region

using System;

#endregion

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses
{
    public class DefaultPropertyVisibilityManager : IObjectPropertyVisibilityManager
    {
        /// <summary>
        /// Only this adapter-based check is virtual, so a subclass can hide individual items.
        /// </summary>
        public virtual bool GetVisibility(ObjectItemAdapterBase adapter)
        {
            return true;
        }

        public bool GetIsReadOnly(ObjectItemAdapterBase adapter)
        {
            return false;
        }

        public bool GetVisibility(Type type, string propertyName)
        {
            return true;
        }

        public bool GetIsReadOnly(Type type, string propertyName)
        {
            return false;
        }
    }
}
