/*
 * Removes a context menu definition, always looking it up in ContextMenuDefinitionManager,
 * whatever IsContextMenu holds.
 */
using Unity;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.ContextMenus;
using Obrivan.Utils;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class RemoveContextMenuDefinitionAction : RemoveMenuDefinitionAction
    {
        protected override Menus.MenuDefinitionManager GetDefinitionManager(Unity.IUnityContainer container)
        {
            return container.AssertParameterNotNull("container").Resolve<ContextMenuDefinitionManager>();
        }

        /// <summary>
        /// Hides the base factory, so it builds this derived action, returned as the base type.
        /// IsContextMenu stays false because the override above already picks the manager.
        /// </summary>
        public new static RemoveMenuDefinitionAction FromDefinition(Obrivan.UIComposition.Menus.MenuDefinitionBase definition)
        {
            definition.AssertParameterNotNull("definition");
            return new RemoveContextMenuDefinitionAction()
            {
                UniqueName = definition.UniqueName,
                Context = definition.Context,
            };
        }
    }
}
