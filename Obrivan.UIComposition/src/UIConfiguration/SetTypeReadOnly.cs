/*
 * Property-attribute setting that marks a whole type as read-only or writable in a configurable
 * visibility manager. The factories record the type by its simple assembly-qualified name, and
 * SetValue registers the flag for whatever type it is given.
 */
using System;

using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers;
using Obrivan.Utils;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class SetTypeReadOnly : SetPropertyAttribute
    {
        /// <summary>
        /// Falls back to the overload's default, so the generic form always records a flag of true.
        /// </summary>
        public new static SetTypeReadOnly FromType<T>()
        {
            return FromType(typeof(T));
        }

        public new static SetTypeReadOnly FromType(Type type, bool value = true)
        {
            return new SetTypeReadOnly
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
                .RegisterTypeReadOnly(
                    type.AssertParameterNotNull("type"),
                    Value);
        }
    }
}
