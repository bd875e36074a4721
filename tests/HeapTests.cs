/*
 * Tests four priority structures: a float-keyed heap of objects, a fixed-capacity sorted queue, a
 * voxel heap ordered by distance, and an integer-keyed bucket heap. Each test inserts known keys,
 * changes or removes some of them, then pops everything and compares the order with a list worked
 * out by hand. For the object heaps the test changes SortVal on the item first and then calls the
 * heap method that matches the direction of the change.
 */
using System;
using System.Collections.Generic;
using Geometry;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class HeapTests
    {
        /// <summary>
        /// Minimal heap element: the test sets only SortVal, and HeapPos is left for the heap.
        /// </summary>
        class Item : IHeapSortable
        {
            public int HeapPos { get; set; }
            public float SortVal { get; set; }
        }

        /// <summary>
        /// Pops until Count reaches zero and records each key in pop order, so the list is sorted
        /// only if the heap pops its minimum each time.
        /// </summary>
        static List<float> drain(GenericFloatHeap<Item> heap)
        {
            var vals = new List<float>();
            while (heap.Count > 0)
            {
                vals.Add(heap.getSmallest().SortVal);
            }
            return vals;
        }

        [Fact]
        public void GenericFloatHeap_ReturnsInSortOrder_AfterKeyChangesAndDelete()
        {
            var heap = new GenericFloatHeap<Item>();
            var items = new List<Item>();
            foreach (float v in new float[] { 5, 1, 9, 3, 7, 2, 8 })
            {
                var it = new Item { SortVal = v };
                items.Add(it);
                heap.insert(it);
            }
            Assert.Equal(7, heap.Count);
            Assert.True(heap.contains(items[2]));
            Assert.False(heap.contains(new Item()));

            // The key is changed on the item before the heap is told: decreaseSortVal for a
            // smaller key, increaseSortVal for a larger one, changeSortVal for either direction.
            items[2].SortVal = 0;               // 9 -> 0
            Assert.True(heap.decreaseSortVal(items[2]));
            items[1].SortVal = 10;              // 1 -> 10
            Assert.True(heap.increaseSortVal(items[1]));
            items[0].SortVal = 4;               // 5 -> 4
            Assert.True(heap.changeSortVal(items[0]));
            Assert.True(heap.delete(items[3])); // 3 gone
            Assert.False(heap.contains(items[3]));
            // A second delete of the same item returns false instead of throwing.
            Assert.False(heap.delete(items[3]));

            // The keys 5, 1, 9, 3, 7, 2, 8 have become 4, 10, 0, deleted, 7, 2, 8, so the drain
            // gives 0, 2, 4, 7, 8, 10.
            Assert.Equal(new List<float> { 0, 2, 4, 7, 8, 10 }, drain(heap));
            Assert.Null(heap.getSmallest());
        }

        [Fact]
        public void GenericFloatHeap_GrowsBeyondDefaultSize()
        {
            var heap = new GenericFloatHeap<Item>();
            // Keys are inserted in descending order, so every insert becomes the new minimum, and
            // the heap must grow its storage to hold 250 items.
            for (int i = 250; i > 0; i--)
            {
                heap.insert(new Item { SortVal = i });
            }
            List<float> vals = drain(heap);
            Assert.Equal(250, vals.Count);
            Assert.Equal(1, vals[0]);
            Assert.Equal(250, vals[249]);
        }

        [Fact]
        public void ShortPriorityQueue_KeepsItemsSorted()
        {
            // Capacity 4: a fifth Add throws, Peek gives the smallest item, PeekLast the largest,
            // and Remove on an empty queue throws.
            var q = new ShortPriorityQueue<int>(4);
            q.Add(7);
            q.Add(3);
            q.Add(9);
            q.Add(5);
            Assert.Equal(4, q.Count());
            Assert.Equal(3, q.Peek());
            Assert.Equal(9, q.PeekLast());
            Assert.Throws<InvalidOperationException>(() => q.Add(1));
            Assert.Equal(3, q.Remove());
            Assert.Equal(5, q.Remove());
            Assert.Equal(7, q.Remove());
            Assert.Equal(9, q.Remove());
            Assert.Throws<InvalidOperationException>(() => q.Remove());
            q.Add(2);
            q.Clear();
            Assert.Equal(0, q.Count());
        }
            /// <summary>
            /// Puts the voxel at (x, 0, 0), so x serves as its identity in the heap searches.
            /// </summary>
            static HeapVoxel voxel(int x, float dist)
        {
            var h = Heap.HeapVoxelFrom(x, 0, 0);
            h.dist = dist;
            return h;
        }

        [Fact]
        public void Heap_ReturnsVoxelsByDistance()
        {
            // Starting size 2 with five inserts, so the heap must grow.
            var heap = new Heap(2);   // grows as needed
            foreach (var d in new float[] { 5, 1, 4, 2, 3 })
                heap.insert(voxel((int)d, d));
            Assert.Equal(5, heap.nn);
            int i = heap.findEntryByCoordinate(voxel(4, 0));
            Assert.Equal(4, heap[i].x);
            Assert.Equal(i, heap.findEntryByCoordinateFromTop(voxel(4, 0)));
            Assert.Equal(-1, heap.findEntryByCoordinate(voxel(9, 0)));
            Assert.Equal(-1, heap.findEntryByCoordinateFromTop(voxel(9, 0)));
            // Voxel 4 drops to 0.5 and voxel 5 drops to 1.5, while the update to 9 is ignored. The
            // keys become 1(1), 2(2), 3(3), 0.5(4), 1.5(5), so the pop order by x is 4, 1, 5, 2,
            // 3.
            heap.updateToSmallerSortValue(voxel(4, 0.5f), i);
            int j = heap.findEntryByCoordinate(voxel(5, 0));
            heap.update(voxel(5, 9), j);          // a larger distance is no update
            heap.update(voxel(5, 1.5f), j);
            var order = new List<int>();
            while (heap.nn > 0)
                order.Add(heap.getSmallest().x);
            Assert.Equal(new List<int> { 4, 1, 5, 2, 3 }, order);
            Assert.Equal(0, heap.getSmallest().x);   // empty: the default entry

            var equal = new Heap(8);
            // The single entry with distance 1 (x = 3) comes out first, then the two entries with
            // distance 2. Only their distance is checked, so their order is not tested.
            equal.insertEqual(voxel(1, 2));
            equal.insertEqual(voxel(2, 2));
            equal.insertEqual(voxel(3, 1));
            Assert.Equal(3, equal.getSmallestEqual().x);
            Assert.Equal(2, equal.getSmallestEqual().dist);
            Assert.Equal(2, equal.getSmallestEqual().dist);
            Assert.Equal(0, equal.nn);

            var lifo = new Heap(1);
            // LIFO order ignores distance: the voxel inserted last (x = 3) comes out first, even
            // though x = 2 has the smaller distance.
            lifo.insertLIFO(voxel(1, 9));
            lifo.insertLIFO(voxel(2, 1));
            lifo.insertLIFO(voxel(3, 5));
            Assert.Equal(3, lifo.getNextLIFO().x);
            Assert.Equal(2, lifo.getNextLIFO().x);
            // After reset the heap is empty, and getNextLIFO returns the default entry with x = 0.
            lifo.reset();
            Assert.Equal(0, lifo.nn);
            Assert.Equal(0, lifo.getNextLIFO().x);
            Assert.Equal(new IntPoint3D(7, 0, 0), Heap.IntPointFrom(voxel(7, 0)));
        }

        class Node : IIntHeapSortable
        {
            public IntPoint2D HeapPos { get; set; }
            public int SortVal { get; set; }
        }

        [Fact]
        public void GenericIntHeap_BucketsByKey()
        {
            // Keys 4, 4, 2 and 50 in a heap built with 10. CurrentMinVal follows the lowest key
            // still held and becomes -1 once the heap is empty.
            var heap = new GenericIntHeap<Node>(10);
            var a = new Node { SortVal = 4 };
            var b = new Node { SortVal = 4 };
            var c = new Node { SortVal = 2 };
            var d = new Node { SortVal = 50 };     // clamped into the last bucket
            foreach (var n in new[] { a, b, c, d })
                heap.insert(n);
            Assert.Equal(4, heap.Count);
            Assert.Equal(2, heap.CurrentMinVal);
            Assert.True(heap.contains(a));
            Assert.True(heap.contains(b));
            // A node whose HeapPos is (-1, -1) is not reported as contained.
            Assert.False(heap.contains(new Node { HeapPos = new IntPoint2D(-1, -1) }));
            Assert.Same(c, heap.getSmallest());
            Assert.False(heap.contains(c));
            Assert.Equal(4, heap.CurrentMinVal);
            Assert.Same(b, heap.getSmallest());    // last in first out within a bucket
            Assert.Same(a, heap.getSmallest());
            Assert.Same(d, heap.getSmallest());
            Assert.Null(heap.getSmallest());
            Assert.Equal(-1, heap.CurrentMinVal);
            // After the heap is emptied, a single insert sets the minimum to that key (7), and
            // Clear returns the count to 0 and the minimum to -1.
            heap.insert(new Node { SortVal = 7 });
            Assert.Equal(7, heap.CurrentMinVal);
            heap.Clear();
            Assert.Equal(0, heap.Count);
            Assert.Equal(-1, heap.CurrentMinVal);
        }
    }
}
