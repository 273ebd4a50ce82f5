/*
 * Commands that move, expand and bulk-select items of a tree view model, each one reachable from
 * the ITreeViewCommands interface. Every property getter builds a new ManagedCommand with a
 * CanExecute predicate, an Execute action and, for most of them, metadata that binds it to arrow
 * keys or a double-click on tree panels. Handlers find the owning tree model through an item's
 * ViewModelOwner and make their changes inside an UpdatingSelection value scope set to true,
 * except Expand and Collapse. Handlers that move the selection clear SelectedItems before adding
 * the new items. SelectAndExpand calls SelectNext when its item is already open.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Obrivan.Core;
using Obrivan.UIComposition.Commanding;
using Obrivan.Utils;

using System.Windows.Input;
using Obrivan.UIComposition.Shortcuts;

namespace Obrivan.UIComposition.CommonCommands
{
	/// <summary>
	/// Every command property is virtual, so a derived class can replace any single command. Each
	/// getter builds a fresh command object on every access.
	/// </summary>
	public class TreeViewCommands : ITreeViewCommands
    {
		#region ITreeViewCommands Members

		/// <summary>
		/// Left arrow. If the item is expanded and has children, it is collapsed. If it is
		/// collapsed, the selection moves to its parent. An expanded item with no children is left
		/// as it is.
		/// </summary>
		[SingleInstanceCommand]
		public virtual IManagedCommand<TreeViewModelItem> SelectAndCollapse
		{
			get 
			{
				return new ManagedCommand<TreeViewModelItem>
				{
					CanExecuteHandler = tv => tv != null,
					ExecuteHandler = item => 
					{
						var parentVM = item.ViewModelOwner;
						// UpdatingSelection is held at true until the using block disposes the
						// scope, so the clear and add below happen while that flag is raised.
						using (parentVM.UpdatingSelection.BeginValueScope(true))
						{
							if (item.IsExpanded)
							{
								if (item.Items.Any())
									item.IsExpanded = false;
							}
							else
							{
								if (item.Parent != null)
								{
									// Clearing first makes the parent the only selected item. A
									// root item, whose Parent is null, leaves the selection
									// unchanged.
									parentVM.SelectedItems.Clear();

									parentVM.SelectedItems.Add(item.Parent);
								}
							}
						}
					},
                    Metadata = 
					{
						new UsePreviewEventsForShortcuts(),
						new CommonGestureConfiguration(),
						new KeyShortcut
						{
							PanelViewModel=typeof(ITreeViewModel<>),
                            Key=Key.Left
						},


					}
				};
			}
		}

		/// <summary>
		/// Right arrow. A collapsed item with children is expanded, a collapsed leaf is ignored,
		/// and an already expanded item hands off to SelectNext.
		/// </summary>
		[SingleInstanceCommand]
		public virtual IManagedCommand<TreeViewModelItem> SelectAndExpand
		{
			get
			{
				return new ManagedCommand<TreeViewModelItem>
				{
					CanExecuteHandler = tv => tv != null,
					ExecuteHandler = item =>                                 
					{
						var parentVM = item.ViewModelOwner;

						using (parentVM.UpdatingSelection.BeginValueScope(true))
						{
							if (!item.IsExpanded)
							{
								if (item.Items.Any()) 
								{
									item.IsExpanded = true;
								}
							}
							else
							{
								// Because the item is expanded, SelectNext first tries its first
								// selectable child, so pressing Right on an open node steps into
								// it.
								SelectNext.Execute(item);
							}
						}
					},
					Metadata =
					{
						new UsePreviewEventsForShortcuts(),
						new CommonGestureConfiguration(),
                        new KeyShortcut 
						{ 
							PanelViewModel = typeof(ITreeViewModel<>),
                            Key = Key.Right
						},
					}
				};
			}
		}

		/// <summary>
		/// CanExecute is false for an empty sequence and requires at least one input whose children
		/// exist and are non-empty. Example: inputs A{A1,A2} and B{B1} give the selection A1, A2,
		/// B1, using the owner of the first input for all of them.
		/// </summary>
		[SingleInstanceCommand]
		public virtual IManagedCommand<IEnumerable<TreeViewModelItem>> SelectChildren
		{
			get
			{
				return new ManagedCommand<IEnumerable<TreeViewModelItem>>
				{
                     CanExecuteHandler = tvs => tvs.Any(tv => tv.AreChildrenCreated && tv.Items.Any()),
					 ExecuteHandler = items => 
					 {
						 var tv = items.First().ViewModelOwner;
                         using (tv.UpdatingSelection.BeginValueScope(true))
						 {
							 tv.SelectedItems.Clear();

							 foreach (TreeViewModelItem item in items)
							 {
								 item.IsExpanded = true;

								 // Only direct children that are TreeViewModelItem instances are
								 // taken. Other item types are skipped.
								 var firstChildrenTreeViewModelItem = item.Items.OfType<TreeViewModelItem>();

								 firstChildrenTreeViewModelItem.ForEach(i =>
								 {

									 // Each selected child is collapsed, so only one level below
									 // each input is shown.
									 i.IsExpanded = false;

									 tv.SelectedItems.Add(i);
								 });
							 }
						 }
					 },
                     Metadata =
					 {
						 new UsePreviewEventsForShortcuts()
                     }
				};
			}
		}

		/// <summary>
		/// Down arrow, with key repeat. Selects the item that follows in depth-first order.
		/// </summary>
		[SingleInstanceCommand]
		public virtual IManagedCommand<TreeViewModelItem> SelectNext
		{
			get
			{
				return new ManagedCommand<TreeViewModelItem>
				{
					CanExecuteHandler = tv => tv != null,
					ExecuteHandler = item =>
					{
                        
                        var parentVM = item.ViewModelOwner;
						using (parentVM.UpdatingSelection.BeginValueScope(true))
						{
							// An expanded item steps to its first selectable child. Otherwise, or
							// if no child is selectable, the search moves on to siblings.
							TreeViewModelItem nextVMItem = item.IsExpanded ? 
								item.Items.OfType<TreeViewModelItem>().FirstOrDefault(i => i.IsSelectable) : 
								null;
                            // Climbs the tree until it finds a following sibling. Example: in
                            // R{A{A1,A2},B}, starting from A2 there is no sibling after A2, so
                            // item becomes A and B is found.
                            while (nextVMItem == null)
							{
                                // SkipWhile drops the siblings before item, and Skip(1) then drops
                                // item itself.
                                var siblings = item.GetSiblings(parentVM).SkipWhile(i => i != item);
                                nextVMItem = siblings.Skip(1).FirstOrDefault();
                                // FirstOrDefault above forces the lazy query to run before this
                                // reassignment. The lambda captures the variable item, so a
                                // deferred query would compare against the parent instead.
                                item = item.Parent;

								// Reaching a root ends the search with nothing found, and the
								// selection stays as it was.
								if (item == null)
								{
									break;
								}
							}

							if (nextVMItem != null)
							{
								parentVM.SelectedItems.Clear();

								parentVM.SelectedItems.Add(nextVMItem);
							}
						}                         
					},
					Metadata =
					{
						new UsePreviewEventsForShortcuts(),
						new CommonGestureConfiguration(),
						new KeyShortcut 
						{ 
							PanelViewModel = typeof(ITreeViewModel<>), 
							AllowRepeatKeys = true,
							Key = Key.Down
						},
					}
				};
			}
		}

		/// <summary>
		/// Up arrow, with key repeat. Selects the item that comes before in depth-first order.
		/// </summary>
		[SingleInstanceCommand]
		public virtual IManagedCommand<TreeViewModelItem> SelectPrevious
		{
			get
			{
				return new ManagedCommand<TreeViewModelItem>
				{
					CanExecuteHandler = tv => tv != null,
					ExecuteHandler = item =>
					{

						var parentVM = item.ViewModelOwner;
						using (parentVM.UpdatingSelection.BeginValueScope(true))
						{
							// If item is the first TreeViewModelItem child of a selectable parent,
							// the parent comes before it. Example: in A{A1,A2}, starting from A1
							// selects A.
							TreeViewModelItem nextVMItem = item.Parent != null && item.Parent.IsSelectable && item.Parent.Items.OfType<TreeViewModelItem>().FirstOrDefault().Equals(item) ? item.Parent : null;


							while (nextVMItem == null)
							{
								// TakeWhile keeps only the siblings before item, and LastOrDefault
								// picks the one just before it.
								var siblings = item.GetSiblings(parentVM).TakeWhile(i => i != item);
								nextVMItem = siblings.LastOrDefault();
								// Descends to the deepest visible last descendant of that sibling.
								// Example: previous sibling A{A1,A2{A2a}}, with A and A2 expanded,
								// yields A2a. The loop stops at a collapsed node, a node with no
								// children, or a last selectable child that is not a
								// TreeViewModelItem.
								while (nextVMItem != null && nextVMItem.IsExpanded && nextVMItem.AreChildrenCreated && nextVMItem.Items.Any())
								{
									nextVMItem = nextVMItem.Items.Where(i => i.IsSelectable).LastOrDefault() as TreeViewModelItem;
								}

								// With no earlier sibling, the search repeats one level up.
								// LastOrDefault above has already run the query that captures
								// item.
								item = item.Parent;

								if (item == null)
								{
									break;
								}
							}

							if (nextVMItem != null)
							{
								parentVM.SelectedItems.Clear();

								parentVM.SelectedItems.Add(nextVMItem);
							}
						}          
					},
					Metadata =
					{
						new UsePreviewEventsForShortcuts(),
						new CommonGestureConfiguration(),
						new KeyShortcut 
						{ 
							PanelViewModel = typeof(ITreeViewModel<>), 
							AllowRepeatKeys = true,
							Key = Key.Up
						},
					}
				};
			}
		}


        /// <summary>
        /// Selects every leaf under the inputs and expands every branch on the way. Example:
        /// A{A1{x,y},A2} selects x, y and A2 and expands A and A1. An input that is itself a leaf
        /// is selected.
        /// </summary>
        [SingleInstanceCommand]
        public virtual IManagedCommand<IEnumerable<TreeViewModelItem>> SelectLeafNodes
        {
           get
           {
               return new ManagedCommand<IEnumerable<TreeViewModelItem>>
               {
                   CanExecuteHandler = os => os.Any(a => a.Items.Any()),
                   ExecuteHandler = os => 
                   {
                       var parentVM = os.First().ViewModelOwner;

                       // Assigned null first so the lambda can refer to itself, as C# definite
                       // assignment requires.
                       Action<TreeViewModelItem> selectAllLeafs = null;

                       selectAllLeafs = tvi =>
                       {
                           // Any counts children of every type, but recursion only follows
                           // TreeViewModelItem children. A node whose children are all of other
                           // types is expanded and adds nothing.
                           if (tvi.Items.Any())
                           {
                               tvi.IsExpanded = true;

                               foreach (var item in tvi.Items.OfType<TreeViewModelItem>())
                               {
                                   selectAllLeafs(item);
                               }
                           }
                           else
                           {
                               parentVM.SelectedItems.Add(tvi);
                           }
                       };

                       // The recursion is defined outside the scope but runs only inside it.
                       using (parentVM.UpdatingSelection.BeginValueScope(true))
                       {
                           parentVM.SelectedItems.Clear();

                           foreach (var item in os)
                           {
                               selectAllLeafs(item);
                           }
                       }
                   }
               };
           }
        }

        /// <summary>
        /// Selects each input and all of its TreeViewModelItem descendants, and expands all of
        /// them, leaves included. Example: A{A1{x}} selects A, A1 and x.
        /// </summary>
        [SingleInstanceCommand]
        public virtual IManagedCommand<IEnumerable<TreeViewModelItem>> SelectChildrenRecursive
        {
            get
            {
                return new ManagedCommand<IEnumerable<TreeViewModelItem>>
                {
                    CanExecuteHandler = o => o.Any(a => a.Items.Any()),
                    ExecuteHandler = o => 
                    {
                        var parentVM = o.First().ViewModelOwner;

                        using (parentVM.UpdatingSelection.BeginValueScope(true))
                        {
                            Action<TreeViewModelItem> selectAllLeafs = null;
                            selectAllLeafs = tvi =>
                            {
                                tvi.IsExpanded = true;

                                parentVM.SelectedItems.Add(tvi);

                                foreach (var item in tvi.Items.OfType<TreeViewModelItem>())
                                {
                                    selectAllLeafs(item);
                                }
                            };

                            parentVM.SelectedItems.Clear();

                            o.ForEach(selectAllLeafs);
                        }
                        
                    }
                };
            }
        }

        /// <summary>
        /// Expands each input and every TreeViewModelItem below it. SelectedItems is not touched.
        /// </summary>
        [SingleInstanceCommand]
        public virtual IManagedCommand<IEnumerable<TreeViewModelItem>> ExpandAll
        {
            get
            {
                return new ManagedCommand<IEnumerable<TreeViewModelItem>>
                {
                    CanExecuteHandler = o => o.Any(a => a.Items.Any()),
                    ExecuteHandler = o => 
                    {
                        var parentVM = o.First().ViewModelOwner;

                        using (parentVM.UpdatingSelection.BeginValueScope(true))
                        {
                            
                            Action<TreeViewModelItem> expandAllLeafs = null;

                            expandAllLeafs = tvi =>
                            {

                                tvi.IsExpanded = true;

                                foreach (var item in tvi.Items.OfType<TreeViewModelItem>())
                                {
                                    expandAllLeafs(item);
                                }
                            };

                            o.ForEach(expandAllLeafs);

                        }
                    },
                    Metadata =
                    {
                        new UsePreviewEventsForShortcuts()                        
                    }
                };
            }
        }

        /// <summary>
        /// The reverse of ExpandAll: it sets IsExpanded to false on each input and every
        /// TreeViewModelItem below it.
        /// </summary>
        [SingleInstanceCommand]
        public virtual IManagedCommand<IEnumerable<TreeViewModelItem>> CollapseAll
        {
            get
            {
                return new ManagedCommand<IEnumerable<TreeViewModelItem>>
                {
                    CanExecuteHandler = o => o.Any(a => a.Items.Any()),
                    ExecuteHandler = o => 
                    {
                        var parentVM = o.First().ViewModelOwner;

                        using (parentVM.UpdatingSelection.BeginValueScope(true))
                        {

                            Action<TreeViewModelItem> collapseAllLeafs = null;

                            collapseAllLeafs = tvi =>
                            {
                                
                                tvi.IsExpanded = false;

                                foreach (var item in tvi.Items.OfType<TreeViewModelItem>())
                                {
                                    collapseAllLeafs(item);
                                }
                            };

                            o.ForEach(collapseAllLeafs);

                        }
                    },
                    Metadata =
                    {
                        new UsePreviewEventsForShortcuts()                        
                    }
                };
            }
        }
		#region FolderVM Commands

		/// <summary>
		/// Bound to double-click together with Collapse. Their CanExecute conditions are
		/// complementary, so which of the two applies depends on the item's current IsExpanded.
		/// </summary>
		[SingleInstanceCommand]
		public virtual IManagedCommand<TreeViewModelItem> Expand
		{
			get
			{
				return new ManagedCommand<TreeViewModelItem>
				{
					CanExecuteHandler = a => !a.IsExpanded,
					ExecuteHandler = a => a.IsExpanded = true,
					Metadata =
					{
						new MouseDoubleClickShortcut
						{
							// This uses the non-generic ITreeViewModel type, while the arrow-key
							// shortcuts use the open generic ITreeViewModel<>.
							PanelViewModel = typeof(ITreeViewModel),
							GesturePriority = 0
						}
					}
				};
			}
		}

		/// <summary>
		/// Enabled only while the item is expanded. It closes the item without changing the
		/// selection.
		/// </summary>
		[SingleInstanceCommand]
		public virtual IManagedCommand<TreeViewModelItem> Collapse
		{
			get
			{
				return new ManagedCommand<TreeViewModelItem>
				{
					CanExecuteHandler = a => a.IsExpanded,
					ExecuteHandler = a => a.IsExpanded = false,
					Metadata =
					{
						new MouseDoubleClickShortcut
						{
							PanelViewModel = typeof(ITreeViewModel),
							GesturePriority = 0
						}
					}
				};
			}
		}
		#endregion
		#endregion

    }
}
