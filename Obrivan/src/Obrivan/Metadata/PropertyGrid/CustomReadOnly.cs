/*
 * Wraps a typed read-only predicate as a predicate on object, and can only be built through New.
 */
using System;

namespace Obrivan.Metadata.PropertyGrid
{
    public class CustomReadOnly
    {
        private Func<object, bool> _isReadOnly;

        private CustomReadOnly(Func<object, bool> isReadOnly)
        {
            IsReadOnly = isReadOnly;
        }

        public static CustomReadOnly New<T>(Func<T, bool> isReadOnly)
        {
            // Objects that are not T, including null, count as not read-only.
            return new CustomReadOnly((a) => a is T && isReadOnly((T)a));
        }

        public Func<object, bool> IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; }
        }
    }
}
