using System;
using System.Collections.Generic;

namespace VALRORIO.Utils
{
    /// <summary>
    /// A growable array that keeps holes (null slots) until Compact drops them, so a loop may null
    /// the slot it is on without shifting the rest. Items is the backing array itself: the slots
    /// below Count may be read directly.
    /// </summary>
    public class CompactArray<T> where T : class
    {
        private T[] items = new T[4];
        private int count;

        public T[] Items
        {
            get { return items; }
        }

        public int Count
        {
            get { return count; }
        }

        public bool IsEmpty
        {
            get { return count == 0; }
        }

        public T First
        {
            get { return Get(0); }
        }

        public T this[int index]
        {
            get { return Get(index); }
        }

        /// <summary>
        /// An index outside 0..Count-1 gives null.
        /// </summary>
        public T Get(int index)
        {
            if (index >= 0 && index < count)
            {
                return items[index];
            }
            return null;
        }

        public void Set(int index, T item)
        {
            items[index] = item;
        }

        /// <summary>
        /// Makes this array a copy of other, holes included.
        /// </summary>
        public void Set(CompactArray<T> other)
        {
            Clear();
            for (int i = 0; i < other.count; ++i)
            {
                Add(other.items[i]);
            }
        }

        public void Add(T item)
        {
            if (count == items.Length)
            {
                Array.Resize(ref items, items.Length * 2);
            }
            items[count++] = item;
        }

        public void AddRange(IEnumerable<T> collection)
        {
            foreach (var item in collection)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Removes the first slot equal to item; the items behind it move up one place.
        /// </summary>
        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            --count;
            Array.Copy(items, index + 1, items, index, count - index);
            items[count] = null;
            return true;
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void SetNull(int index)
        {
            items[index] = null;
        }

        /// <summary>
        /// Drops the null slots, keeping the order of the rest. Returns whether any was dropped.
        /// </summary>
        public bool Compact()
        {
            int kept = 0;
            for (int i = 0; i < count; ++i)
            {
                if (items[i] != null)
                {
                    items[kept++] = items[i];
                }
            }
            bool dropped = kept < count;
            Array.Clear(items, kept, count - kept);
            count = kept;
            return dropped;
        }

        public void Clear()
        {
            Array.Clear(items, 0, count);
            count = 0;
        }

        /// <summary>
        /// Visits the items that stand when the loop starts, skipping holes. The callback may null
        /// the slot it is given.
        /// </summary>
        public void Foreach(Action<T> action)
        {
            Foreach((item, index) => action(item));
        }

        public void Foreach(Action<T, int> action)
        {
            ForeachBreak((item, index) =>
            {
                action(item, index);
                return false;
            });
        }

        /// <summary>
        /// Like Foreach, but stops as soon as the callback returns true.
        /// </summary>
        public void ForeachBreak(Func<T, int, bool> action)
        {
            int length = count;
            for (int i = 0; i < length; ++i)
            {
                var item = items[i];
                if (item != null && action(item, i))
                {
                    break;
                }
            }
        }

        private int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < count; ++i)
            {
                if (comparer.Equals(items[i], item))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
