/*
 * Describes one read-only rule for a named property of a type and applies it by registering it
 * with a ConfigurableVisibilityManager. Instances come from two factories: one takes the name and
 * owner type from a DepProperty, the other takes them directly. Both store the type as a simple
 * assembly-qualified name string and default the flag to true.
 */
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers;
using Obrivan.Dependency;
using Obrivan.Utils;
using System;
using System.Linq.Expressions;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class SetPropertyReadOnly : SetPropertyAttribute
    {
        public override void SetValue(Type type, ConfigurableVisibilityManager visibilityManager)
        {
            // The registered type is the argument passed in, not the stored TypeName.
            visibilityManager.AssertParameterNotNull("visibilityManager").RegisterPropertyReadOnly(type, this.PropertyName, this.Value);
        }

        #region Static Methods

        public static SetPropertyReadOnly FromDepProperty(DepProperty depProperty, Type forType = null, bool value = true)
        {
            depProperty.AssertParameterNotNull("depProperty");
            // A non-null forType replaces the DepProperty's owner type as the target.
            var retval = new SetPropertyReadOnly()
            {
                PropertyName = depProperty.Name,
                TypeName = (forType ?? depProperty.OwnerType).GetSimpleAssemblyQualifiedName(),
                Value = value,

            };

            return retval;
        }

        public static SetPropertyReadOnly FromPropertyName(string propertyName, Type type, bool value = true)
        {
            type = type.AssertParameterNotNull("type");
            propertyName = propertyName.AssertParameterNotNull("propertyName");
            var retval = new SetPropertyReadOnly()
            {
                PropertyName = propertyName,
                TypeName = type.GetSimpleAssemblyQualifiedName(),
                Value = value,
            };
            return retval;
        }

        #endregion
    }
}
