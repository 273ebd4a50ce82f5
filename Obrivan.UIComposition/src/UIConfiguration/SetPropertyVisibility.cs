/*
 * Configures whether a named property is visible for a type through a
 * ConfigurableVisibilityManager. The factories store the type as its simple assembly-qualified
 * name and default Value to false. SetValue receives a Type and manager and forwards the property
 * name and Value.
 */
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers;
using Obrivan.Dependency;
using Obrivan.Utils;
using System;
using System.Linq.Expressions;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class SetPropertyVisibility : SetPropertyAttribute
    {
        #region IUIConfigAction Members

        public override void SetValue(Type type, ConfigurableVisibilityManager visibilityManager)
        {
            // A null argument fails here, before the manager is changed.
            visibilityManager = visibilityManager.AssertParameterNotNull("visibilityManager");
            type = type.AssertParameterNotNull("type");

            visibilityManager.RegisterPropertyVisibility(type, PropertyName, Value);
        }

        #endregion

        #region Static Methods
        /// <summary>
        /// Without forType the dependency property's OwnerType is used; forType targets another
        /// type under the same property name.
        /// </summary>
        public static SetPropertyVisibility FromDepProperty(DepProperty depProperty, Type forType = null, bool value = false)
        {
            depProperty = depProperty.AssertParameterNotNull("depProperty");

            var retval = new SetPropertyVisibility()
            {
                PropertyName = depProperty.Name,
                TypeName = (forType??depProperty.OwnerType).GetSimpleAssemblyQualifiedName(),
                Value = value,
            };
            return retval;
        }

        /// <summary>
        /// A null propertyName or type fails at the assertions, before any action is built.
        /// </summary>
        public static SetPropertyVisibility FromPropertyName(string propertyName, Type type, bool value = false)
        {
            var retval = new SetPropertyVisibility()
            {
                PropertyName = propertyName.AssertParameterNotNull("propertyName"),
                TypeName = type.AssertParameterNotNull("type").GetSimpleAssemblyQualifiedName(),
                Value = value,
            };

            return retval;
        }

		#endregion Static Methods
	}


}
