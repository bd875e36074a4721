/*
 * An array heap data structure
 * Can contain array elements of type T where all T's have a sort value of type float
 * It has a nice property of containing an internal position of the element so that decrease/increase key operations
 * can be performed in O(log(n)) instead of linear time
 * 
 * Also it has linear memory usage so its more GC friendly since it doesn't use linked lists
 */

using System;
using System.Collections.Generic;

namespace ImageClasses
{
	/// <summary>
	/// Description of GenericFloatHeap.
	/// </summary>
	public class GenericFloatHeap<T> where T:IHeapSortable
	{
    	private const int DEFAULT_SIZE = 100;				//never make heapsize 0

        /// <summary>
        /// Slot 0 stays empty, so the parent of k is k/2 and its children are 2k and 2k+1. Live
        /// elements occupy slots 1..nn.
        /// </summary>
        T[] heap = new T[DEFAULT_SIZE+1];	// 0 is not used
        public int heapSize = DEFAULT_SIZE;
		int nn = 0;					// everything from here down to nn up is part of the heap ; 
		public int Count {get {return nn;}}
		public float CurrentMinVal
		{
			get
			{
				if ( nn > 0)
				{
					return heap[1].SortVal;
				}
				return -1;
			}
		}
		
		public void Clear()
		{
			for (int i=0; i < nn; i++)
			{
                heap[i + 1] = default(T);
			}
			nn=0;
		}
		
		public void insert(T h)
		{
			// Growth adds heapSize slots, and heapSize then becomes the new width, so capacity
			// roughly doubles: 101 slots become 202, then 404.
			if (nn+1 >= heap.Length)
			{
				int heapAdd = heapSize;
				int newHeapWidth = heap.Length+heapAdd;
				T[] newheap = new T[newHeapWidth+1];
				for (int i = 0; i < heap.Length; i++)
				{
					newheap[i] = heap[i];
				}
				heap = newheap;
				heapSize = newHeapWidth;
			}
			
			
			++nn;
			heap[nn] = h;
			
			heap[nn].HeapPos = nn;
			swim(nn);
		}
		
		public bool contains(T h)
		{
			// See if the heap contains this element to prevent any duplicated
			if ( h.HeapPos < 1 || h.HeapPos > nn)
			{
				return false;
			}
			else
			{
				// An in-range position alone is not enough, since a removed element or one from
				// another heap can still carry one.
				return heap[h.HeapPos].Equals(h);
			}
		}
		
		/// <summary>
		/// h.SortVal must already have been lowered; only an upward move is tried.
		/// </summary>
		public bool decreaseSortVal(T h)
		{			
			if ( h.HeapPos < 1 || h.HeapPos > nn)
			{
				return false;
			}
			else
			{
				swim(h.HeapPos);
				return true;
			}
		}
		/// <summary>
		/// h.SortVal must already have been raised; only a downward move is tried.
		/// </summary>
		public bool increaseSortVal(T h)
		{			
			if ( h.HeapPos < 1 || h.HeapPos > nn)
			{
				return false;
			}
			else
			{
				sink(h.HeapPos);
				return true;
			}
		}
		/// <summary>
		/// Scans every slot rather than 1..nn, so it relies on removal resetting freed slots to
		/// default.
		/// </summary>
		public List<T> getElements()
		{
			List<T> elements = new List<T>();
			for (int i = 0; i < heap.Length; i ++)
			{
				if (heap[i] != null)
				{
					elements.Add(heap[i]);
				}
			}
			return elements;
		}
		public bool changeSortVal(T h)
		{
			if ( h.HeapPos < 1 || h.HeapPos > nn)
			{
				return false;
			}
			else
			{
				swim(h.HeapPos);
				sink(h.HeapPos);
				return true;
			}
		}
		
		public bool delete(T h)
		{
			if ( h.HeapPos < 1 || h.HeapPos > nn)
			{
				return false;
			}
			else
			{
				int pos = h.HeapPos;
				swap(pos, nn);
				heap[nn] = default(T);
				nn--;
				
				// The former last element now at pos may need to move either way. If pos was the
				// last slot, nothing is left to fix.
				if (pos <= nn)
				{
					swim(pos);
					sink(pos);
				}
				
				h.HeapPos = -1;
				
				return true;
			}
		}


		public T getSmallest ()
		{
			if (nn > 0)
			{
				T min = heap[1];
				swap(1, nn);
				heap[nn] = default(T);
				nn--;
				sink(1);
				min.HeapPos = -1;		// signal no longer in heap
				return min;
			}
			else
				return default(T);
		}
		private void swim( int k)
		{
			while (k > 1 && heap[k/2].SortVal > heap[k].SortVal)
			{
				swap(k, k/2);
				k /= 2;
			}
		}
		private void sink( int k)
		{
			int j;
			while (2*k <= nn)
			{
				j = 2*k;
				if (j < nn && heap[j].SortVal > heap[j+1].SortVal)
				{
					j++;
				}
				if ( heap[k].SortVal <= heap[j].SortVal)
				{
					break;
				}
				swap(k, j);
				k = j;
			}
		}
		private void swap( int index1, int index2)
		{
			T t = heap[index1];
			heap[index1] = heap[index2];
			heap[index1].HeapPos = index1;
			heap[index2] = t;
			// Keeps heap[i].HeapPos == i, which the key-change, contains and delete methods rely
			// on to find an element without searching.
			heap[index2].HeapPos = index2;
		}
	}
}
