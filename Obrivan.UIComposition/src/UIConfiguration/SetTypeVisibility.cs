/*
 * Property-attribute setting that registers a visibility flag for a whole type in a configurable
 * visibility manager; the factory stores the type's simple assembly-qualified name, and SetValue
 * registers the flag for the type passed in.
 */
using System;

using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers;
using Obrivan.Utils;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class SetTypeVisibility : SetPropertyAttribute
    {
        /// <summary>
        /// Without an explicit value, the recorded flag is false.
        /// </summary>
        public new static SetTypeVisibility FromType(Type type, bool value = false)
        {
            return new SetTypeVisibility
            {
                TypeName = type
                        .AssertParameterNotNull("type")
                        .GetSimpleAssemblyQualifiedName(),
                Value = value,
            };
        }

        public override void SetValue(Type type, ConfigurableVisibilityManager visibilityManager)
        {
            visibilityManager
                .AssertParameterNotNull("visibilityManager")
                .RegisterTypeVisibility(
                    type.AssertParameterNotNull("type"),
                    Value);
        }
    }
}
