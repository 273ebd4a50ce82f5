/*
 * A configuration action that resolves a type from its name and passes it, with the container's
 * ConfigurableVisibilityManager, to a subclass's SetValue, carrying a property name and a boolean
 * value.
 */
using System;
using Obrivan.Controls.PropertyGrid.ObjectAdapterClasses.VisibilityManagers;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.UIConfiguration
{
    public abstract class SetPropertyAttribute: IUIConfigAction
    {
        public string TypeName { get; set; }
        public string PropertyName { get; set; }
        public bool Value { get; set; }

        public void Run(IUnityContainer unityContainer)
        {
            var manager = unityContainer.AssertParameterNotNull("unityContainer").Resolve<ConfigurableVisibilityManager>();
            // Type.GetType returns null for an unknown name. Types outside the calling assembly
            // and mscorlib also need an assembly-qualified name. A null result makes the action
            // end silently.
            var type = Type.GetType(TypeName);
            if (type == null)
                return;
            SetValue(type, manager);
        }

        /// <summary>
        /// Called only after the type has been found.
        /// </summary>
        public abstract void SetValue(Type type, ConfigurableVisibilityManager visibilityManager);
    }
}
