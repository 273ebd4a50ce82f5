/*
 * Turns menu option data inherited from MainMenuOption into context menu definitions, and supplies
 * the context menu definition manager through an overridden hook. CreateMenuDefinition chooses
 * between a stateful and a plain definition by the command's runtime type and copies the same
 * option fields into either one.
 */
using System.Linq;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Menus;
using Obrivan.Utils;
using Unity;


namespace Obrivan.UIComposition.ContextMenus
{
    /// <summary>
    /// Same definition data as a main menu option, but resolves the context menu definition manager
    /// and builds context menu definitions.
    /// </summary>
    public class ContextMenuOption : MainMenuOption 
    {
        protected override MenuDefinitionManager GetDefinitionManager(IUnityContainer container)
        {
            container = container.AssertParameterNotNull("container");
            // The manager is resolved from the container by its concrete type, not through an
            // interface registration.
            return container.Resolve<ContextMenuDefinitionManager>();
        }

        /// <summary>
        /// Stateful commands get a stateful definition; both branches copy identical fields.
        /// </summary>
        public override MenuDefinitionBase CreateMenuDefinition(IManagedCommand cmd)
        {
            cmd.AssertParameterNotNull("cmd");
            // The test is on the command instance, so any command that implements
            // IStatefulManagedCommand takes the stateful branch.
            if (cmd is IStatefulManagedCommand)
            {
                // When DisplayName is null, the header is the name of the last MenuPath segment,
                // so MenuPath must then be non-empty or Last throws; for example, a path ending in
                // a segment named Copy gives the header Copy.
                return new StatefulContextMenuDefinition
                {
                    Command = cmd,
                    Header = DisplayName ?? MenuPath.Last().Name,
                    MenuPath = MenuPath,
                    Perspectives = Perspectives,
                    Context = Context,
                    PanelViewModel = PanelViewModel,
                    ToolTip = cmd.Metadata.GetValue<ToolTip,string>(t => t.DisplayText)
                };
            }
            // The tool tip is read from the command's ToolTip metadata display text.
            return new ContextMenuDefinition
                   {
                       Command = cmd,
                       Header = DisplayName ?? MenuPath.Last().Name,
                       MenuPath = MenuPath,
                       Perspectives = Perspectives,
                       Context = Context,
                       PanelViewModel = PanelViewModel,
                       ToolTip = cmd.Metadata.GetValue<ToolTip, string>(t => t.DisplayText)
                   };
        }
    }
}
