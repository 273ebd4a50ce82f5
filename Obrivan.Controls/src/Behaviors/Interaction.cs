/*
 * Gives any dependency object a collection of behaviors that is created on first read. The
 * collection is stored in an attached property with that object as its owner.
 */
using System.Windows;
using Obrivan.Utils;

namespace Obrivan.Controls.Behaviors
{
  public static class Interaction
  {
    /// <summary>
    /// The setter is private, so a collection can only come into being through GetBehaviors, which
    /// always passes the correct owner.
    /// </summary>
    public static readonly DependencyProperty BehaviorsProperty =
      DependencyProperty.RegisterAttached(
        "BehaviorsInternal",
        typeof (BehaviorCollection),
        typeof (Interaction),
        new PropertyMetadata(null));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
      var behaviors = (BehaviorCollection) obj.CheckedGetValue(BehaviorsProperty);
      if (behaviors == null)
        SetBehaviors(obj, behaviors = new BehaviorCollection(obj));
      return behaviors;
    }

    private static void SetBehaviors(DependencyObject obj, BehaviorCollection value)
    {
      obj.CheckedSetValue(BehaviorsProperty, value);
    }
  }
}
