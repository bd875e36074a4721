using System;
using System.Collections.Generic;
using ImageClasses;
using Xunit;

namespace ImageClasses.Tests
{
    public class HeapTests
    {
        class Item : IHeapSortable
        {
            public int HeapPos { get; set; }
            public float SortVal { get; set; }
        }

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

            items[2].SortVal = 0;               // 9 -> 0
            Assert.True(heap.decreaseSortVal(items[2]));
            items[1].SortVal = 10;              // 1 -> 10
            Assert.True(heap.increaseSortVal(items[1]));
            items[0].SortVal = 4;               // 5 -> 4
            Assert.True(heap.changeSortVal(items[0]));
            Assert.True(heap.delete(items[3])); // 3 gone
            Assert.False(heap.contains(items[3]));
            Assert.False(heap.delete(items[3]));

            Assert.Equal(new List<float> { 0, 2, 4, 7, 8, 10 }, drain(heap));
            Assert.Null(heap.getSmallest());
        }

        [Fact]
        public void GenericFloatHeap_GrowsBeyondDefaultSize()
        {
            var heap = new GenericFloatHeap<Item>();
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
    }
}
