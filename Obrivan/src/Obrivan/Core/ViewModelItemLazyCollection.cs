/*
 * Holds a list of child view model items that is built by a creator function only when it is first
 * enumerated. After it is invalidated, the list is rebuilt on the next enumeration. Invalidation
 * raises a Reset collection change, so bound views enumerate again, and that next GetEnumerator
 * calls UpdateItems. UpdateItems either merges the fresh items with the existing ones by value key
 * and tag or, after ResetItems, replaces them outright. Each realization or rebuild raises
 * ChildrenUpdated with the items that were added and removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Core
{
  public class ViewModelItemLazyCollection : IEnumerable<ViewModelItem>, INotifyCollectionChanged
  {
    private readonly Func<IEnumerable<ViewModelItem>> itemsCreator;

    private ViewModelItem[] internalList;

    private EventHandler<ChildrenUpdatedEventArgs> ChildrenUpdatedEvent;

    private NotifyCollectionChangedEventHandler CollectionChangedEvent;

    /// <summary>
    /// Set by InvalidateChildren and consumed by the next GetEnumerator, which clears it before
    /// rebuilding.
    /// </summary>
    private bool childrenInvalid;

    /// <summary>
    /// Set by ResetItems so that the next UpdateItems replaces the list instead of merging, then
    /// cleared after that replacement.
    /// </summary>
    private bool resetItems;

    /// <summary>
    /// Reads the realized array directly, so it needs a prior enumeration; AreItemsRealized tells
    /// whether one has happened.
    /// </summary>
    public ViewModelItem this[int index] => internalList[index];

    public bool AreItemsRealized => internalList != null;

    public ViewModelItemLazyCollection(Func<IEnumerable<ViewModelItem>> itemsCreator)
    {
      this.itemsCreator = itemsCreator;
    }

    public event EventHandler<ChildrenUpdatedEventArgs> ChildrenUpdated
    {
      add
      {
        // Lock-free add: the combine is retried whenever another thread swapped the delegate
        // between the read and the compare-exchange.
        var handler = ChildrenUpdatedEvent;
        EventHandler<ChildrenUpdatedEventArgs> prevHandler;
        do
        {
          prevHandler = handler;
          var newHandler = (EventHandler<ChildrenUpdatedEventArgs>)Delegate.Combine(prevHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref ChildrenUpdatedEvent, newHandler, prevHandler);
        } while (handler != prevHandler);
      }
      remove
      {
        var handler = ChildrenUpdatedEvent;
        EventHandler<ChildrenUpdatedEventArgs> prevHandler;
        do
        {
          prevHandler = handler;
          var newHandler = (EventHandler<ChildrenUpdatedEventArgs>)Delegate.Remove(prevHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref ChildrenUpdatedEvent, newHandler, prevHandler);
        } while (handler != prevHandler);
      }
    }

    public IEnumerator<ViewModelItem> GetEnumerator()
    {
      if (internalList == null)
      {
        internalList = itemsCreator().ToArray();
        // A freshly built list is already current, so a pending invalidation is dropped rather
        // than rebuilding again at once.
        childrenInvalid = false;

        if (ChildrenUpdatedEvent != null)
          ChildrenUpdatedEvent(this, new ChildrenUpdatedEventArgs { Added = internalList });
      }

      if (childrenInvalid)
      {
        childrenInvalid = false;
        UpdateItems();
      }

      return ((IEnumerable<ViewModelItem>)internalList).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public event NotifyCollectionChangedEventHandler CollectionChanged
    {
      add
      {
        var handler = CollectionChangedEvent;
        NotifyCollectionChangedEventHandler prevHandler;
        do
        {
          prevHandler = handler;
          var newHandler = (NotifyCollectionChangedEventHandler)Delegate.Combine(prevHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref CollectionChangedEvent, newHandler, prevHandler);
        } while (handler != prevHandler);
      }
      remove
      {
        var handler = CollectionChangedEvent;
        NotifyCollectionChangedEventHandler prevHandler;
        do
        {
          prevHandler = handler;
          var newHandler = (NotifyCollectionChangedEventHandler)Delegate.Remove(prevHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref CollectionChangedEvent, newHandler, prevHandler);
        } while (handler != prevHandler);
      }
    }

    public void InvalidateChildren()
    {
      // The rebuild is deferred: listeners that receive Reset enumerate again, and that
      // enumeration triggers UpdateItems.
      childrenInvalid = true;

      if (CollectionChangedEvent != null)
        CollectionChangedEvent(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public void ResetItems()
    {
      resetItems = true;
      InvalidateChildren();
    }

    public void UpdateItems()
    {
      var newChildren = itemsCreator();

      var oldVmis = internalList;
      if (!resetItems)
      {
        // An old item that is IUpdateableVMI is replaced by the result of MergeValue with the new
        // one. Otherwise the old item is kept, or the new item is used when no old item matched.
        Func<ViewModelItem, ViewModelItem, ViewModelItem> mergeVMIs = (oldVmi, newVmi) => oldVmi.IfIs<IUpdateableVMI, ViewModelItem>(a => a.MergeValue((IUpdateableVMI)newVmi), oldVmi ?? newVmi);
        Func<ViewModelItem, object> valueKey = vmi => vmi.IfIs<IUpdateableVMI, object>(a => a.ValueKey, vmi.Value);

        // Left outer join on value key plus tag, in the order of the new items. For old [A(1),
        // B(2)] and new [B'(2), C(3)] the result is [B merged with B', C], and A is dropped. An
        // old key held by two old items yields two entries for one new item.
        internalList = newChildren.GroupJoin(internalList, n => new { Key = valueKey(n), Tag = n.Tag }, i => new { Key = valueKey(i), Tag = i.Tag },
          (n, j) => new { n, j })
          .SelectMany(a => a.j.DefaultIfEmpty(), (a, i) => new { a, i })
          .Select(a => new { a, newVmi = mergeVMIs(a.i, a.a.n) })
          .Select(a => a.newVmi)
          .ToArray();
      }
      else
      {
        internalList = newChildren.ToArray();
        resetItems = false;
      }

      // Added and Removed use default equality through deferred Except, comparing the new array
      // with the previous one.
      if (ChildrenUpdatedEvent != null)
        ChildrenUpdatedEvent(this, new ChildrenUpdatedEventArgs { Added = internalList.Except(oldVmis), Removed = oldVmis.Except(internalList) });
    }
  }
}
