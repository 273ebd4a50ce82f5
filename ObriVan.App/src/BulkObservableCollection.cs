/*
 * An ObservableCollection whose ReplaceAll swaps the whole content and raises a single Reset,
 * instead of one notification per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ObriVan.App;

/// <summary>
/// Like <see cref="ObservableCollection{T}"/> but with a single Reset notification for bulk updates.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Writes go straight to the Items list, so per-item events are bypassed. CheckReentrancy
    /// throws if a CollectionChanged handler is changing the collection. Count and "Item[]" are the
    /// same property names that ObservableCollection raises itself.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
