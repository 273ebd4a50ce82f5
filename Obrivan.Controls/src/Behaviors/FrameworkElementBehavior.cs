/*
 * Base for behaviors that are themselves FrameworkElements tied to an owner of type T. Attaching
 * casts the owner, subscribes to its DataContext changes and then calls OnAttached. Detaching
 * unsubscribes before calling OnDetached.
 */
using System.Windows;
using Obrivan.Utils;

namespace Obrivan.Controls.Behaviors
{
  public class FrameworkElementBehavior<T>:FrameworkElement,IBehavior
         where T:FrameworkElement
  {
    public T Owner { get; set; }

    protected virtual void OnAttached(){}
    protected virtual void OnDetached(){}

    public void Attached(DependencyObject owner)
    {
      Owner = owner.SafeCast<T>("Behavior is only supported on {0}");
      Owner.DataContextChanged += OnOwnerDataContextChanged;
      OnAttached();
    }

    public void Detached()
    {
      Owner.DataContextChanged -= OnOwnerDataContextChanged;
      OnDetached();
    }

    /// <summary>
    /// Copies the owner's DataContext only when it changes, not at attach time, so bindings on the
    /// behavior follow the owner.
    /// </summary>
    protected virtual void OnOwnerDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      var owner = Owner;
      DataContext = owner.DataContext;
    }
  }
}
