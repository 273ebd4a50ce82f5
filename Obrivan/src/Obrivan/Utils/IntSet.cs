/*
 * Keeps a set of distinct ints in the first count entries of an array held in ascending order.
 * Find locates a value by binary search and, when it is absent, returns the slot where it belongs.
 * Contains reads only the found flag, while Add uses the slot to shift later elements right and
 * insert, doubling the array when it is full. Clear only resets count, so the array is reused.
 */
namespace Obrivan.Utils
{
    using System;
    using System.Text;

    public class IntSet
    {
        int[] elements;
        int count;

        internal struct EntryIndex
        {
            /// <summary>
            /// The top bit is the found flag and the low 31 bits are the index; uint.MaxValue / 2
            /// is 0x7FFFFFFF, so its complement is 0x80000000.
            /// </summary>
            readonly uint _store;

            public EntryIndex(uint index, bool found)
            {
                _store = index & uint.MaxValue / 2;
                if(found)
                    _store |= ~(uint.MaxValue / 2);
            }

            public bool Found
            {
                get { return (_store & ~(uint.MaxValue / 2)) != 0; }
            }

            public uint Index
            {
                get { return _store & uint.MaxValue / 2; }
            }
        }

        EntryIndex Find(int value)
        {
            unchecked
            {
                if(count == 0)
                    return new EntryIndex(0, false);

                int min = 0, max = count - 1;
                // Binary search runs only while at least four elements remain; the last few are
                // scanned linearly below.
                while(min + 3 <= max)
                {
                    int mid = (min + max) / 2, v = elements[mid];
                    if(value == v)
                        return new EntryIndex((uint)mid, true);
                    if(value < v)
                        max = mid - 1;
                    else
                        min = mid + 1;
                }

                while(min <= max)
                {
                    int v = elements[min];
                    if(value == v)
                        return new EntryIndex((uint)min, true);
                    // Elements are ascending, so the first larger element marks the insertion
                    // slot; for example, finding 5 in {2,4,7} stops with min = 2, not found.
                    if(value < v)
                        break;
                    min++;
                }

                return new EntryIndex((uint)min, false);
            }
        }

        public int Count
        {
            get { return count; }
        }

        public void Clear()
        {
            count = 0;
        }

        public bool Contains(int value)
        {
            return Find(value).Found;
        }

        public bool Add(int value)
        {
            // An empty set skips Find; the array is allocated here with capacity 4, or reused
            // after Clear.
            if(count == 0)
            {
                if(elements == null)
                    elements = new int[4];
                elements[0] = value;
                count = 1;
                return true;
            }

            var index = Find(value);
            if(index.Found)
                return false;

            if(count == elements.Length)
            {
                var newElements = new int[elements.Length * 2];
                Array.Copy(elements, newElements, count);
                elements = newElements;
            }

            unchecked
            {
                var start = index.Index;
                // Appending at the end needs no shift; otherwise the elements from start onward
                // move one place right to open the slot.
                if((long)start != count)
                    Array.Copy(
                        elements, (long)start,
                        elements, (long)(start + 1), count - start);
                elements[start] = value;
                count++;
            }
            return true;
        }

        public override string ToString()
        {
            if (count == 0)
                return "Empty";
            var builder = new StringBuilder();
            for (int i = 0; i < count; i++) builder.Append(elements[i]).Append(',');
            return builder.ToString();
        }
    }
}
