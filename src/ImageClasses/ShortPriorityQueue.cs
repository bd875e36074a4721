using System;

namespace ImageClasses
{
    /// <summary>
    /// a simple priority queue for simple heap structure with array access
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ShortPriorityQueue<T> where T : IComparable<T>
    {
        int capacity;
        int count;
        T[] data;

        /// <summary>
        /// Capacity is fixed. Elements are kept in ascending order in the array. Add shifts larger
        /// items right and Remove shifts every item left, so both cost time linear in count.
        /// </summary>
        public ShortPriorityQueue(int capacity)
        {
            this.capacity = capacity;
            data = new T[capacity];
        }

        /// <summary>
        /// Gives direct access to the raw array, including slots at or past count. Writing through
        /// it can break the ascending order that Add and Remove rely on.
        /// </summary>
        public T this[int i]
        {
            get { return data[i]; }
            set { data[i] = value; }
        }

        /// <summary>
        /// returns the number of stored elemnets
        /// </summary>
        public int Count()
        {
            return count;
        }

        /// <summary>
        /// returns the first element
        /// </summary>
        public T Peek()
        {
            return data[0];
        }

        /// <summary>
        /// returns the last (highest valued) element
        /// </summary>
        public T PeekLast()
        {
            if (count == 0)
            {
                throw new InvalidOperationException("Cannot remove item, queue is empty.");
            }
            return data[count - 1];
        }

        /// <summary>
        /// Clears all elements
        /// </summary>
        public void Clear()
        {
            // Only count is reset. The old references stay in the array until they are
            // overwritten.
            count = 0;
        }

        /// <summary>
        /// Inserts an element, keeping the elements sorted (smallest first)
        /// </summary>
        public void Add(T item)
        {
            if (count == capacity)
            {
                throw new InvalidOperationException("Cannot add item, queue is full.");
            }
            int n = count;
            // The strict > places a new item after the equal items already present, so ties come
            // out in insertion order.
            while (n > 0 && data[n - 1].CompareTo(item) > 0)
            {
                data[n] = data[n - 1];
                n--;
            }
            data[n] = item;
            count++;
        }

        /// <summary>
        /// Removes the top element and returns it
        /// </summary>
        public T Remove()
        {
            if (count == 0)
            {
                throw new InvalidOperationException("Cannot remove item, queue is empty.");
            }
            T first = data[0];
            count--;
            for (int n = 0; n < count; n++)
            {
                data[n] = data[n + 1];
            }

           
            // The vacated last slot still holds the old reference.
            return first;
        }
    }
}
