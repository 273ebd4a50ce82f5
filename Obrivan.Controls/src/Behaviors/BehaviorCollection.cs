/*
 * Keeps behaviors bound to an owner object. Each non-null behavior is attached to the owner as it
 * enters the collection and detached when it leaves through remove, replace or clear. Null entries
 * are stored but are never attached or detached.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Obrivan.Utils;

namespace Obrivan.Controls.Behaviors
{
  public class BehaviorCollection:ObservableCollection<IBehavior>
  {
    public BehaviorCollection(DependencyObject owner)
    {
      Owner = owner;
    }
    public DependencyObject Owner { get; private set; }

    protected override void ClearItems()
    {
      this.Where(a => a != null).ForEach(a => a.Detached());
      base.ClearItems();
    }

    protected override void InsertItem(int index, IBehavior item)
    {
      item.IfNotNull(a => a.Attached(Owner));
      base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
      this.ElementAtOrDefault(index).IfNotNull(a=>a.Detached());
      base.RemoveItem(index);
    }

    /// <summary>
    /// The outgoing item is detached before the incoming one is attached, so both are never active
    /// at the same slot.
    /// </summary>
    protected override void SetItem(int index, IBehavior item)
    {
      this.ElementAtOrDefault(index).IfNotNull(a => a.Detached());
      item.IfNotNull(a => a.Attached(Owner));
      base.SetItem(index, item);
    }
  }
}
