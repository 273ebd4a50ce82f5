/*
 * Registers the tree view and list view command sets, resolving them through the module's
 * container; panels, toolbars, menus and status bar panels keep the empty base defaults.
 */
using Obrivan.Core;
using Unity;

namespace Obrivan.UIComposition.CommonCommands
{
	public class ListViewCommandsModule : ModuleBase
	{
        public ListViewCommandsModule(IUnityContainer unityContainer)
            : base(unityContainer)
		{
		}
		public override Commanding.CommandDefinitionCollection GetCommands()
		{
		    // Each definition is built from a concrete class paired with the interface it is
		    // exposed under.
		    return new Commanding.CommandDefinitionCollection(null)
		               {
                           new Commanding.CommandDefinitionsFromClass<TreeViewCommands, ITreeViewCommands>(Container),
                           new Commanding.CommandDefinitionsFromClass<ListViewCommands, IListViewCommands>(Container),
		               };
		}
	}
}
