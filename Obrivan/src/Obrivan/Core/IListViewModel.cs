using System.Collections.Generic;
using Obrivan.Utils;

namespace Obrivan.Core
{
    /// <summary>
    /// A view model that shows a list of view model items and keeps a selection over them.
    /// </summary>
    public interface IListViewModel
    {
        IEnumerable<ViewModelItem> Children { get; }

        /// <summary>
        /// Changing this list changes the selection.
        /// </summary>
        IList<ViewModelItem> SelectedItems { get; }

        /// <summary>
        /// True while a batch of selection changes is made; the change is announced once at the
        /// end of the outermost scope.
        /// </summary>
        ScopedValue<bool> UpdatingSelection { get; }
    }

    public interface IListViewModel<T> : IListViewModel
    {
        T SelectedValue { get; set; }
    }

    public interface ITreeViewModel : IListViewModel
    {
    }

    public interface ITreeViewModel<T> : ITreeViewModel, IListViewModel<T>
    {
    }

    /// <summary>
    /// An owner that can veto the invalidation of an item's children.
    /// </summary>
    public interface ISingleUpdateChildViewModel
    {
        /// <summary>
        /// True when the item's children must not be refreshed now.
        /// </summary>
        bool CancelChildrenUpdate(TreeViewModelItem vmi);
    }

    /// <summary>
    /// An item whose view state (for tree items, expansion) is kept while the item is released
    /// and put back when an item for the same value is created again.
    /// </summary>
    public interface IStatefulViewModelItem
    {
        object GetState();

        void ApplyState(object state);
    }

    /// <summary>
    /// An item matched to its replacement by ValueKey when children are rebuilt, and merged with
    /// it instead of being replaced.
    /// </summary>
    public interface IUpdateableVMI
    {
        object ValueKey { get; }

        /// <summary>
        /// Takes over the new item's value and returns the item to keep.
        /// </summary>
        ViewModelItem MergeValue(IUpdateableVMI newVmi);
    }
}
