/*
 * A Freezable that holds any object in its BindingTarget dependency property. Because it is a
 * Freezable, it can be declared as a resource and still take part in bindings.
 */
using System.Windows;
using System;

namespace Obrivan.Converters
{

    public class DataResource : Freezable
    {
        public static readonly DependencyProperty BindingTargetProperty =
            DependencyProperty.Register("BindingTarget",
            typeof(object),
            typeof(DataResource),
            new UIPropertyMetadata(null));

        public object BindingTarget
        {
            get { return GetValue(BindingTargetProperty); }
            set { SetValue(BindingTargetProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            // Creates the runtime type of this instance, so subclasses clone as themselves without
            // overriding this method.
            return (Freezable)Activator.CreateInstance(GetType());
        }

        /// <summary>
        /// Sealed so that subclasses cannot change cloning; it only defers to the base copy.
        /// </summary>
        protected sealed override void CloneCore(Freezable sourceFreezable)
        {
            base.CloneCore(sourceFreezable);
        }
    }
}
