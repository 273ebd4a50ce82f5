/*
 * Provides a select-all command for list view models, tagged with a Ctrl+A shortcut whose
 * PanelViewModel is the list view model type.
 */
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Shortcuts;
using Obrivan.Utils;

namespace Obrivan.UIComposition.CommonCommands
{
	public class ListViewCommands : IListViewCommands, ICommandContainer
	{

		/// <summary>
		/// Each read builds a new command instance, so two reads never return the same object.
		/// </summary>
		public IManagedCommand<IListViewModel> SelectAll
		{
			get
			{
				return new ManagedCommand<IListViewModel>
				{
					CanExecuteHandler = _ => true,
					ExecuteHandler = a => a.Children.ForEach(vmi => vmi.IsSelected = true),
					Metadata =
						{
							new KeyShortcut
								{
									Key = Key.A,
									Modifiers = ModifierKeys.Control, 
									PanelViewModel = typeof (IListViewModel)
								},
						}
				};
			}
		}
	}
}
