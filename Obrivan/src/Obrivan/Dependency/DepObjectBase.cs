using System;
using Obrivan.Utils;

namespace Obrivan.Dependency
{
    /// <summary>
    ///     Represents the base class for all classes with dependency properties.
    /// </summary>
    public class DepObjectBase
    {
        /// <summary>
        ///     The value entries for all properties that have been set on this instance.
        /// </summary>
        internal ValueEntry[] _values;

        /// <summary>
        ///     The number of entries in the _values array that are in use.
        /// </summary>
        internal uint _valuesCount;

        /// <summary>
        ///     Retrieves the value for a dependency property.
        /// </summary>
        internal object GetValue(DepObjectBase.EntryIndex entryIndex)
        {
            // An entry that was not found reads as null, so callers cannot tell unset from null.
            if (entryIndex.Found && _values[entryIndex.Index].Value != null)
            {
                return _values[entryIndex.Index].Value;
            }

            return null;
        }

        /// <summary>
        ///     Modifies the effective value for a dependency property.
        /// </summary>
        internal object SetValue(EntryIndex entryIndex, int propertyIndex, object value)
        {
            // Returns UnsetValue rather than null when no entry existed, letting callers tell a
            // first assignment apart.
            object oldValue = entryIndex.Found ? _values[entryIndex.Index].Value : DepProperty.UnsetValue;

            // Null and UnsetValue are both stored as the absence of an entry, so null is never
            // kept in the array.
            if (value == DepProperty.UnsetValue || value == null)
            {
                if (entryIndex.Found)
                {
                    RemoveEntry(entryIndex.Index);
                }
            }
            else
            {
                ValueEntry newEntry = new ValueEntry(propertyIndex, value);
                if (entryIndex.Found)
                {
                    _values[entryIndex.Index] = newEntry;
                }
                else
                {
                    // Index of a missing entry is the insertion point LookupEntry returned, which
                    // keeps the array sorted.
                    InsertEntry(newEntry, entryIndex.Index);
                }
            }

            return oldValue;
        }

        /// <summary>
        ///     Finds the index of the value entry for a specified property.
        /// </summary>
        internal EntryIndex LookupEntry(int targetIndex)
        {
            int entryPropIndex;
            uint lo = 0,
                 hi = _valuesCount;

            if (hi == 0)
            {
                return new EntryIndex(0, false);
            }

            // Fast binary search - cut the shorter half in half
            while (hi - lo > 3)
            {
                // Indexes stay far below 2^31 because the found flag takes the top bit, so the sum
                // cannot overflow.
                uint mid = (hi + lo) / 2;

                entryPropIndex = _values[mid].PropertyIndex;
                if (targetIndex == entryPropIndex)
                {
                    return new EntryIndex(mid);
                }
                else if (targetIndex > entryPropIndex)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            // Iterative search when the array is small.
            do
            {
                entryPropIndex = _values[lo].PropertyIndex;

                if (entryPropIndex == targetIndex)
                {
                    return new EntryIndex(lo);
                }
                else if (entryPropIndex > targetIndex)
                {
                    // Entries are sorted, so passing the target means it is absent and lo is the
                    // insertion point.
                    break;
                }

                lo++;
            } while (lo < hi);

            return new EntryIndex(lo, false);
        }

        /// <summary>
        ///     Adds a new dependency property value entry.
        /// </summary>
        private void InsertEntry(ValueEntry entry, uint entryIndex)
        {
            // Grow/allocate the values array if needed.
            if (_valuesCount > 0)
            {
                // Grow the table if it's full.
                if (_values.Length == _valuesCount)
                {
                    // Doubling keeps inserts amortized constant; for example four entries grow to
                    // eight slots.
                    int newCount = (int)_valuesCount * 2;
                    ValueEntry[] t = new ValueEntry[newCount];

                    // Copying around the gap while growing moves each entry once instead of
                    // copying and then shifting.
                    Array.Copy(_values, 0, t, 0, entryIndex);
                    t[entryIndex] = entry;
                    Array.Copy(_values, entryIndex, t, entryIndex + 1, _valuesCount - entryIndex);

                    _values = t;
                }
                else
                {
                    Array.Copy(_values, entryIndex, _values, entryIndex + 1, _valuesCount - entryIndex);
                    _values[entryIndex] = entry;
                }
            }
            else
            {
                // After UnsetAllValues or on first use the array is null, so two slots are
                // allocated.
                if (_values == null)
                {
                    _values = new ValueEntry[2];
                }

                _values[0] = entry;
            }

            _valuesCount++;
        }

        /// <summary>
        ///     Removes a dependency property value entry.
        /// </summary>
        private void RemoveEntry(uint entryIndex)
        {
            // Remove the current location of the entry.
            Array.Copy(_values, entryIndex + 1, _values, entryIndex, _valuesCount - entryIndex - 1);

            // The freed last slot is cleared so the removed value is not kept reachable.
            _valuesCount--;

            // Blast the end entry which now is unused.
            _values[_valuesCount] = default(ValueEntry);
        }

        /// <summary>
        ///     Resets all property values.
        /// </summary>
        protected void UnsetAllValues()
        {
            _valuesCount = 0;
            _values = null;
        }

        internal struct EntryIndex
        {
            public EntryIndex(uint index)
            {
                // The top bit marks a found entry, so an index and its flag fit in one uint.
                this._store = index | FoundMask;
            }

            public EntryIndex(uint index, bool found)
            {
                // Index bits above 31 are dropped; for example a not-found index 5 is stored as 5.
                this._store = index & ~FoundMask;

                if (found)
                {
                    this._store |= FoundMask;
                }
            }

            public bool Found
            {
                get
                {
                    return (this._store & FoundMask) != 0;
                }
            }

            public uint Index
            {
                get
                {
                    return (this._store & ~FoundMask);
                }
            }

            private readonly uint _store;

            private const uint FoundMask = 0x80000000;
        }

        /// <summary>
        ///     Used as array entries for the _values property in DependencyObject.
        /// </summary>
        internal struct ValueEntry
        {
            public ValueEntry(int propIndex, object value)
            {
                this.PropertyIndex = propIndex;
                this.Value = value;
            }

            public readonly int PropertyIndex;

            public readonly object Value;
        }
    }
}
