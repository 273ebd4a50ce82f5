using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.Utils
{
    /// <summary>
    /// A dictionary that holds its keys weakly, so an entry never keeps its key alive. Entries
    /// whose key was collected are dropped when a new key is added and are never enumerated.
    /// Values are held strongly.
    /// </summary>
    public class WeakReferenceDictionary<TKey, TValue> : IDictionary<TKey, TValue>
        where TKey : class
    {
        private readonly Dictionary<object, TValue> items = new Dictionary<object, TValue>(new KeyComparer());

        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException();
                return value;
            }
            set
            {
                if (!items.ContainsKey(key.AssertParameterNotNull("key")))
                {
                    Prune();
                    items[new WeakKey(key)] = value;
                }
                else
                {
                    items[key] = value;
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            if (items.ContainsKey(key.AssertParameterNotNull("key")))
                throw new ArgumentException("An item with the same key has already been added.");
            this[key] = value;
        }

        public bool ContainsKey(TKey key)
        {
            return key != null && items.ContainsKey(key);
        }

        public bool Remove(TKey key)
        {
            return key != null && items.Remove(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (key == null)
            {
                value = default(TValue);
                return false;
            }
            return items.TryGetValue(key, out value);
        }

        public ICollection<TKey> Keys
        {
            get { return Alive().Select(p => p.Key).ToList(); }
        }

        public ICollection<TValue> Values
        {
            get { return Alive().Select(p => p.Value).ToList(); }
        }

        public int Count
        {
            get { return Alive().Count(); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            items.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            TValue value;
            return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            Alive().ToList().CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return Alive().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IEnumerable<KeyValuePair<TKey, TValue>> Alive()
        {
            foreach (var pair in items)
            {
                var key = (TKey)((WeakKey)pair.Key).Reference.Target;
                if (key != null)
                    yield return new KeyValuePair<TKey, TValue>(key, pair.Value);
            }
        }

        private void Prune()
        {
            foreach (var dead in items.Keys.Cast<WeakKey>().Where(k => !k.Reference.IsAlive).ToList())
                items.Remove(dead);
        }

        /// <summary>
        /// Stored key: the weak reference plus the key's hash code taken while it was alive.
        /// </summary>
        private class WeakKey
        {
            public WeakKey(object key)
            {
                Reference = new WeakReference(key);
                HashCode = key.GetHashCode();
            }

            public WeakReference Reference { get; private set; }

            public int HashCode { get; private set; }
        }

        /// <summary>
        /// Compares stored weak keys and plain lookup keys by their targets; a dead key only equals
        /// itself.
        /// </summary>
        private class KeyComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                var xTarget = x is WeakKey ? ((WeakKey)x).Reference.Target : x;
                var yTarget = y is WeakKey ? ((WeakKey)y).Reference.Target : y;
                return xTarget != null && yTarget != null && EqualityComparer<object>.Default.Equals(xTarget, yTarget);
            }

            public int GetHashCode(object obj)
            {
                return obj is WeakKey ? ((WeakKey)obj).HashCode : obj.GetHashCode();
            }
        }
    }
}
