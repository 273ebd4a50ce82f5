/*
 * Holds a property name together with a Type and builds a text label from the two.
 */
using Obrivan.Utils;
using System;

namespace Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers
{
    public class VisibilityPropertyInfo
    {
        #region Properties

        #region Name

        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        #endregion

        #region Type

        private Type _type;
        public Type Type
        {
            get { return _type; }
            set { _type = value; }
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            // Type.Name is the short name without namespace. Type must be set before this is
            // called, because reading Name on a null Type throws a NullReferenceException.
            return "{0}.{1}".FormatStr(Type.Name, Name);
        }

        #endregion
        #endregion
    }
}
