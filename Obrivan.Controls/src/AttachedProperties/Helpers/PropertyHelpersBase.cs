/*
 * Gives helper classes a typed cast that throws NotSupportedException naming T when the object,
 * including null, isn't a T.
 */
using System;
using System.Windows;

namespace Obrivan.Controls.AttachedProperties.Helpers
{
    internal class PropertyHelpersBase<T>
    {
        #region Helper Methods

        public static T CheckAndCast(object d)
        {
            if (!(d is T))
            {
                throw new NotSupportedException("This property is only valid on a " + typeof(T).Name);
            }
            return ((T)d);
        }

        #endregion Helper Methods
    }
}
