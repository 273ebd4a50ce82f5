/*
 * Writes every menu definition of every context to a text file, one line each. Each line is the
 * menu path, a comma, then the command name.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Obrivan.UIComposition.Menus;
using Obrivan.UIComposition.Paneling.Definitions;
using Obrivan.Utils;
using Unity;

namespace Obrivan.UIComposition.ContextMenus
{
	public class ContextMenuDefinitionManager: MenuDefinitionManager
	{
		public ContextMenuDefinitionManager(IUnityContainer unityContainer): base(unityContainer)
		{
		}

		public void ExportDefinitions(string fileName)
		{
			// A definition that is not a MenuDefinition gets an empty command name, so a path P
			// with no command gives the line "P,".
			var menuDefinitions =
				(from ci in ContextDefinitions.Values
				from d in ci.AllMenuDefinitions
				let menuPath = d.MenuPath.ToString()
				let cmdMenuDef = d as MenuDefinition
				let cmdName = cmdMenuDef != null? cmdMenuDef.Command.ToString() : ""
				select menuPath + "," + cmdName);
			File.WriteAllLines(fileName, menuDefinitions);
		}

	}
}
