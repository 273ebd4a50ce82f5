using System.Collections.Generic;
using Obrivan.UIComposition.Commanding;
using Obrivan.Core;

namespace Obrivan.UIComposition.CommonCommands
{
    public interface ITreeViewCommands : ICommandContainer
    {
        /// <summary>
        /// Single-item commands take one TreeViewModelItem, while the set-based commands below take
        /// a sequence.
        /// </summary>
        IManagedCommand<TreeViewModelItem> SelectAndCollapse { get; }
        IManagedCommand<TreeViewModelItem> SelectAndExpand { get; }

        IManagedCommand<TreeViewModelItem> SelectNext { get; }

        IManagedCommand<TreeViewModelItem> SelectPrevious { get; }

        /// <summary>
        /// Takes a sequence of items rather than a single node.
        /// </summary>
        IManagedCommand<IEnumerable<TreeViewModelItem>> SelectLeafNodes { get; }

        /// <summary>
        /// Selects all children of the node passed as a parameter, or the nodes of a whole tree if the parameter is null.
        /// </summary>
        IManagedCommand<IEnumerable<TreeViewModelItem>> SelectChildren { get; }

        /// <summary>
        /// Selects the node passed as a parameter and all children (and their children) of that node.
        /// </summary>
        /// <remarks>
        /// This command doesn't select the tree's root node. This is intentional, because the success of the command shouldn't depend on whether
        /// the root node is visible and can be selected by the user.
        /// </remarks>
        IManagedCommand<IEnumerable<TreeViewModelItem>> SelectChildrenRecursive { get; }

        /// <summary>
        /// ExpandAll and CollapseAll act on a sequence, whereas Expand and Collapse act on one
        /// item.
        /// </summary>
        IManagedCommand<IEnumerable<TreeViewModelItem>> ExpandAll { get; }
        IManagedCommand<IEnumerable<TreeViewModelItem>> CollapseAll { get; }
        IManagedCommand<TreeViewModelItem> Expand { get; }
        IManagedCommand<TreeViewModelItem> Collapse { get; }
    }
}
