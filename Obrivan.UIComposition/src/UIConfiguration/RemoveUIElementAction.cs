/*
 * Removes a UI element definition, found by container context type and unique name, from the
 * UIDefinitionManager resolved at run time. Its context is serialized only as ContextName. The
 * Type is resolved again from that string whenever the cached one no longer matches.
 */
using Unity;
using Obrivan.UIComposition.Paneling.Definitions;
using System;
using System.Xml.Serialization;
using Obrivan.Utils;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class RemoveUIElementAction : IUIConfigAction
    {
        public string UniqueName { get; set; }
        public string ContextName { get; set; }
        private Type context;
        [XmlIgnore]
        public Type Context
        {
            get
            {
                // Re-resolves after ContextName changes, for example after deserialization; an
                // unresolvable name gives null.
                if (context.IfNotNull(a => a.GetSimpleAssemblyQualifiedName()) != ContextName)
                {
                    this.context = Type.GetType(this.ContextName);
                }

                return this.context;
            }
            set
            {
                if (this.context != value)
                {
                    this.context = value;
                    this.ContextName = value.IfNotNull(a => a.GetSimpleAssemblyQualifiedName());
                }
            }
        }

        /// <summary>
        /// The definition's ContainerContext becomes Context, and the setter fills ContextName from
        /// it.
        /// </summary>
        public static RemoveUIElementAction FromDefinition(UIElementDefinition definition)
        {
            definition = definition.AssertParameterNotNull("definition");
            var action = new RemoveUIElementAction()
            {
                Context = definition.ContainerContext,
                UniqueName = definition.UniqueName,
            };
            return action;
        }

        #region IUIConfigAction Members

        public void Run(Unity.IUnityContainer unityContainer)
        {
            unityContainer = unityContainer.AssertParameterNotNull("unityContainer");
            var manager = unityContainer.Resolve<UIDefinitionManager>();

            // If no definition matches, Run does nothing.
            var definitionInRuntime = manager.GetElementDefinition(this.Context, this.UniqueName, false);
            if (definitionInRuntime != null)
            {
                manager.UnregisterUIElement(definitionInRuntime);
            }
        }

        #endregion
    }
}
