using System.Windows;

namespace Obrivan.Controls.Behaviors
{
  /// <summary>
  /// A behavior kept in a BehaviorCollection: attached to the collection's owner when added,
  /// detached when removed.
  /// </summary>
  public interface IBehavior
  {
    void Attached(DependencyObject owner);

    void Detached();
  }
}
