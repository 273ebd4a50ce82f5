/*
 * Wraps a typed visibility predicate as a predicate on object, built through New or a subclass.
 */
using System;
using Obrivan.Dependency;

namespace Obrivan.Metadata.PropertyGrid
{
    public class CustomVisibility
    {
        protected CustomVisibility(Func<object, bool> isVisible)
        {
            IsVisible = isVisible;
        }

        public static CustomVisibility New<T>(Func<T, bool> isVisible)
        {
            // Objects that are not T, including null, count as hidden.
            return new CustomVisibility((a) => a is T && isVisible((T)a));
        }

        public Func<object, bool> IsVisible { get; set; }
    }
}
