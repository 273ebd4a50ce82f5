/*
 * Wraps a typed resettable predicate as a predicate on object, built through New or a subclass.
 */
using System;
using Obrivan.Dependency;

namespace Obrivan.Metadata.PropertyGrid
{
    public class CustomResettable
    {
        protected CustomResettable(Func<object, bool> isResettable)
        {
            IsResettable = isResettable;
        }

        public static CustomResettable New<T>(Func<T, bool> isResettable)
        {
            // Objects that are not T, including null, count as not resettable.
            return new CustomResettable((a) => a is T && isResettable((T)a));
        }

        public Func<object, bool> IsResettable { get; set; }
    }
}
