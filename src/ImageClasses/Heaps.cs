/*
 * Provides a bucket priority queue keyed by integer sort values, with one stack per value and
 * currentMinVal marking the lowest bucket that may hold items. The position recorded in HeapPos on
 * insert lets contains check membership without searching, and getSmallest pops equal values
 * last-in first-out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageClasses
{
    public class GenericIntHeap<T> where T : IIntHeapSortable
    {

        private int nn = 0;
        private Stack<T>[] heap;
        private int maxSortVal = -1;
        private int currentMinVal = int.MaxValue;

        public GenericIntHeap(int maxSortVal)
        {
            this.maxSortVal = maxSortVal;
            heap = new Stack<T>[maxSortVal];
        }


        public int Count
        {
            get { return nn; }
        }

        public int CurrentMinVal
        {
            get
            {
                if (nn > 0)
                    return currentMinVal;
                else
                    return -1;
            }
        }

        public void Clear()
        {
            if (heap != null)
            {
                for (int i = 0; i < heap.Length; i++)
                {
                    if (heap[i] != null)
                        heap[i].Clear();
                }
            }
            nn = 0;
            currentMinVal = int.MaxValue;                
        }

        public void insert(T h)
        {
            // Out-of-range values are clamped, so with maxSortVal = 256 a SortVal of 300 goes to
            // bucket 255 and -4 goes to bucket 0.
            int sortVal = Math.Max(0, Math.Min(h.SortVal, maxSortVal - 1));

            if (heap[sortVal] == null)
                heap[sortVal] = new Stack<T>();

            heap[sortVal].Push(h);
            // The position counts from the bottom of the stack, so later pushes to the same bucket
            // leave it unchanged.
            h.HeapPos = new Geometry.IntPoint2D(sortVal, heap[sortVal].Count - 1);

            nn++;

            if (sortVal < currentMinVal)
                currentMinVal = sortVal;
        }

        public T getSmallest()
        {
            if (nn <= 0)
                return default(T);

            if (currentMinVal < 0 || currentMinVal >= heap.Length)
                return default(T);

            T h = heap[currentMinVal].Pop();
            nn--;

            // When the bucket empties, currentMinVal moves forward to the next non-empty bucket,
            // or to heap.Length if none remain, and the next insert lowers it again.
            if (heap[currentMinVal].Count == 0)
            {
                while (currentMinVal < heap.Length && (heap[currentMinVal] == null || heap[currentMinVal].Count == 0))
                {
                    currentMinVal++;
                }
            }

            h.HeapPos = new Geometry.IntPoint2D(-1, -1);

            return h;
        }

        public bool contains(T h)
        {
            int x = h.HeapPos.x;
            int y = h.HeapPos.y;

            // Stack enumeration starts at the top, so the bottom-based position y is read as
            // element Count - 1 - y. An item that getSmallest returned carries HeapPos (-1, -1)
            // and is reported absent.
            if (x < 0 || heap == null || x >= heap.Length || heap[x] == null || y < 0 || y >= heap[x].Count)
                return false;
            else
                return heap[x].ElementAt(heap[x].Count - 1 - y).Equals(h);
        }

    }
}
