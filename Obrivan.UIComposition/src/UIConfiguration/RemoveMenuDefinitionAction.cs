/*
 * Removes one menu definition, found by context type and unique name, from the manager picked by
 * IsContextMenu. Context is serialized only as the string ContextName. The Context property keeps
 * a cached Type in step with that string, so an action read back from XML resolves its Type on
 * first use.
 */
using Unity;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;
using System;
using System.Xml.Serialization;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class RemoveMenuDefinitionAction : IUIConfigAction
    {
        public bool IsContextMenu { get; set; }

        public string UniqueName { get; set; }

        public string ContextName { get; set; }
        /// <summary>
        /// Cached Type for ContextName; the getter checks it against ContextName before returning
        /// it.
        /// </summary>
        Type context;
        [XmlIgnore]
        public Type Context
        {
            get
            {
                // Re-resolves when the cached type's simple assembly-qualified name differs from
                // ContextName, for example when only ContextName was deserialized; Type.GetType
                // returns null for an unresolvable name.
                if (context.IfNotNull(a => a.GetSimpleAssemblyQualifiedName()) != ContextName)
                {
                    this.context = Type.GetType(this.ContextName);
                }

                return this.context;
            }
            set
            {
                // Setting the same Type again leaves ContextName untouched.
                if (this.context != value)
                {
                    this.context = value;
                    this.ContextName = value.IfNotNull(a => a.GetSimpleAssemblyQualifiedName());
                }
            }
        }


        public static RemoveMenuDefinitionAction FromDefinition(MenuDefinitionBase definition)
        {
            definition = definition.AssertParameterNotNull("definition");
            return new RemoveMenuDefinitionAction()
            {
                UniqueName = definition.UniqueName,
                Context = definition.Context,
            };
        }

        /// <summary>
        /// True IsContextMenu resolves ContextMenuDefinitionManager, otherwise
        /// MenuDefinitionManager; subclasses may override the choice.
        /// </summary>
        protected virtual MenuDefinitionManager GetDefinitionManager(Unity.IUnityContainer container)
        {
            container.AssertParameterNotNull("unityContainer");

            return IsContextMenu ?
                container.Resolve<Obrivan.UIComposition.ContextMenus.ContextMenuDefinitionManager>() as MenuDefinitionManager :
                container.Resolve<MenuDefinitionManager>();
        }

        #region IUIConfigAction Members

        public void Run(Unity.IUnityContainer unityContainer)
        {
            var manager = GetDefinitionManager(unityContainer) as MenuDefinitionManager;
            // A missing definition is no error; Run then leaves the manager unchanged.
            var menuDef = manager.GetMenuDefinition(this.Context, this.UniqueName);
            if (menuDef != null)
            {
                manager.UnregisterMenuDefinition(menuDef);
            }
        }

        #endregion
    }
}
