using System;
using Geometry;


namespace ImageClasses
{
    /// <summary>
    /// A decomposition of HeapVoxel, as the original HeapVoxel contains fields that are not meant for
    /// rendering on the server side
    /// </summary>
    [Serializable]
    public struct RenderVoxel
    {
        /// <summary>
        /// The 3d position of the voxel
        /// </summary>
        public IntPoint3D p;
        /// <summary>
        /// The gradient direction
        /// </summary>
        public FloatVector3D gradDir;
        /// <summary>
        /// The gradient magnitude
        /// </summary>
        public float gradMag;
        /// <summary>
        /// The label of the voxel: on the server side, if > 0, true
        /// </summary>
        public int label;
        /// <summary>
        /// The raw voxel intensity
        /// </summary>
        public int val;
        /// <summary>
        /// Constructor extracting position and intensity from a point with value
        /// </summary>
        /// <param name="pp">The point whose position and value will be copied to here</param>
        public RenderVoxel(IntPoint3DWithValue pp)
        {
            p = new IntPoint3D(pp.x, pp.y, pp.z);
            label = 0;
            val = pp.val;
            gradDir = new FloatVector3D();
            gradMag = 0;
        }
    }

    /// <summary>
    /// A decomposition of HeapVoxel, as the original HeapVoxel contains fields that are not meant for
    /// rendering on the server side
    /// </summary>
    [Serializable]
    public struct VesselVoxel
    {
        /// <summary>
        /// The 3d position of the voxel
        /// </summary>
        public IntPoint3D p;

        /// <summary>
        /// The raw voxel intensity
        /// </summary>
        public int val;
        public byte byteLabel;
        public float vesselness;

        /// <summary>
        /// The main direction of the vessel estimated by the Hessian eigenvector corresponding to the smallest eigenvalue
        /// </summary>
        public FloatVector3D direction;

        /// <summary>
        /// Constructor extracting position and intensity from a point with value
        /// </summary>
        /// <param name="pp">The point whose position and value will be copied to here</param>
        public VesselVoxel(IntPoint3DWithValue pp)
        {
            p = new IntPoint3D(pp.x, pp.y, pp.z);            
            byteLabel = 0;
            val = pp.val;
            direction = new FloatVector3D();
            vesselness = 0;
        }
        public VesselVoxel(IntPoint3D p0, int val0, byte byteLabel0, float vesselness0)
        {
            p = p0;
            val = val0;
            byteLabel = byteLabel0;
            vesselness = vesselness0;
            direction = new FloatVector3D();
        }
    }

    /// <summary>
    /// A point carrying position, intensity, HU, color, Hessian and tree meta data for rendering
    /// </summary>
    [Serializable]
    public struct RenderPoint
    {
        public int x;
        public int y;
        public int z;
        public int val;
        public ushort HU;
        public int opacity;
        public byte r;
        public byte g;
        public byte b;
        public byte a;
        public float connec;
        public float[] HesseEigenval;
        public float[] HesseEigenvec0;
        public double[] HesseScaleSpace;
        public byte label;
        public byte color;
        public int lap;
        public int nr;
        public int parentNr;
        public float priority;

        public RenderPoint(IntPoint3D p, double[] curv)
        {
            x = p.x;
            y = p.y;
            z = p.z;
            val = 0;
            HU = 0;
            opacity = 0;
            r = g = b = a = 0;
            connec = 0;
            HesseEigenval = new float[3];
            HesseEigenvec0 = new float[3];
            HesseScaleSpace = curv;
            label = color = 0;
            lap = 0;
            nr = parentNr = 0;
            priority = 0;
        }

        public RenderPoint(IntPoint3D p)
        {
            x = p.x;
            y = p.y;
            z = p.z;
            val = 0;
            HU = 0;
            opacity = 0;
            r = g = b = a = 0;
            connec = 0;
            HesseEigenval = null;
            HesseEigenvec0 = null;
            HesseScaleSpace = null;
            label = color = 0;
            lap = 0;
            nr = parentNr = 0;
            priority = 0;
        }
    }

    /// <summary>
    /// A structure for containing position, intensity and other meta data of a voxel
    /// </summary>
    public struct HeapVoxel
    {
        /// <summary>
        /// Position and label fields
        /// </summary>
        public int x;
        public int y;
        public int z;
        public float dist;
        public float distance;
        public float pathSum;
        public float minVal;
        public byte byteLabel;

        /// <summary>
        /// Intensity fields
        /// </summary>
        public ushort val;
        public int prior;
        public int generation;

        /// <summary>
        /// Initializes the struct with the given position and all other fields to default values
        /// </summary>
        /// <param name="xs">x coordinate</param>
        /// <param name="ys">y coordinate</param>
        /// <param name="zs">z coordinate</param>
        public HeapVoxel(int xs, int ys, int zs)
        {
            x = xs;
            y = ys;
            z = zs;
            dist = distance = pathSum = minVal = 0;
            byteLabel = 0;
            val = 0;
            prior = generation = 0;
        }

        public HeapVoxel(IntPoint3D p)
        {
            x = p.x;
            y = p.y;
            z = p.z;
            dist = distance = pathSum = minVal = 0;
            byteLabel = 0;
            val = 0;
            prior = generation = 0;
        }
    }
    /// <summary>
    /// Sorted heap of HeapVoxels
    /// </summary>
    public class Heap
    {
        /// <summary>
        /// This is a binary min-heap ordered on dist, held in heap[0..nn). The children of i are
        /// 2i+1 and 2i+2, and its parent is (i-1)/2. Slots at nn and above hold stale entries and
        /// are never read by the heap operations.
        /// </summary>
        public int heapSize;
        /// <summary>
        /// The growth step equals the initial capacity, so capacity grows linearly: 100 gives 200,
        /// then 300. heapSize must be at least 1, or the first insert into a full array cannot grow
        /// it.
        /// </summary>
        public int increment;
        public HeapVoxel[] heap;
        public int nn;
        /// <summary>
        /// This is returned when popping an empty heap. It is a default HeapVoxel at (0,0,0) with
        /// dist 0, so it looks like a real voxel. Callers must check nn instead of testing the
        /// result.
        /// </summary>
        private HeapVoxel nonDefEntry = new HeapVoxel();

        public Heap(int heapSize)
        {
            this.heapSize = heapSize;
            increment = heapSize;
            heap = new HeapVoxel[heapSize];
            nn = 0;
        }


        /// <summary>
        /// Indexer of underlying array
        /// </summary>
        /// <param name="i">index</param>
        /// <returns>the value stored in index i</returns>
        public HeapVoxel this[int i]
        {
            get { return heap[i]; }
            set { heap[i] = value; }
        }


        /// <summary>
        /// Only the position is kept; dist, val and the label are dropped.
        /// </summary>
        public static IntPoint3D IntPointFrom(HeapVoxel h)
        {
            IntPoint3D p = new IntPoint3D();
            p.x = h.x; p.y = h.y; p.z = h.z;
            return p;
        }
        public static HeapVoxel HeapVoxelFrom(IntPoint3D p)
        {
            HeapVoxel h = new HeapVoxel();
            h.x = p.x; h.y = p.y; h.z = p.z;
            return h;
        }
        public static HeapVoxel HeapVoxelFrom(int x, int y, int z)
        {
            HeapVoxel h = new HeapVoxel();
            h.x = x; h.y = y; h.z = z;
            return h;
        }

        /// <summary>
        /// This inserts the HeapVoxel h sorted in an increasing order according to the value of 'dist'
        /// </summary>
        /// <param name="h">The HeapVoxel that will be inserted</param>
        /// <returns>true if success</returns>
        public bool insert(HeapVoxel h)
        {
            // When full, the array grows by increment and the live entries are copied over.
            // heapSize is kept equal to heap.Length.
            if (nn >= heap.Length)
            {
                //resize heap
                int newHeapSize = heap.Length + increment;
                HeapVoxel[] newHeap = new HeapVoxel[newHeapSize];
                for (int i = 0; i < heap.Length; i++)
                {
                    newHeap[i] = heap[i];
                }
                heap = newHeap;
                heapSize = newHeapSize;
            }
            heap[nn] = h;
            // upHeap reads only parent indices, so it can run before nn is incremented.
            upHeap(h, nn);
            nn++;
            return true;
        }

        /// <summary>
        /// This is the same as insert, but the new entry stops below a parent of equal dist instead
        /// of rising past it. It is meant to pair with getSmallestEqual.
        /// </summary>
        public bool insertEqual(HeapVoxel h)
        {
            if (nn >= heap.Length)
            {
                //resize heap
                int newHeapSize = heap.Length + increment;                
                HeapVoxel[] newHeap = new HeapVoxel[newHeapSize];
                for (int i = 0; i < heap.Length; i++)
                {
                    newHeap[i] = heap[i];
                }                
                heap = newHeap;
                heapSize = newHeapSize;
            }
            heap[nn] = h;
            upHeapEqual(h, nn);
            nn++;
            return true;
        }

        /// <summary>
        /// Only the count is cleared. Old entries stay in the array and the grown capacity is kept.
        /// </summary>
        public void reset()
        {
            nn = 0;
        }

        /// <summary>
        /// Pops off the first (smallest) HeapVoxel in the sorted heap.
        /// </summary>
        /// <returns>The smallest HeapVoxel</returns>
        public HeapVoxel getSmallest()
        {
            if (nn <= 0)
                return nonDefEntry;

            HeapVoxel min = heap[0];
            nn--;
            // The last live entry, now at heap[nn], is sifted down from the root. Because nn is
            // already decremented, the vacated slot is never compared as a child.
            downHeap(heap[nn], 0);

            return min;

        }

        /// <summary>
        /// This is like getSmallest, but the refilling entry sinks below children of equal dist.
        /// </summary>
        public HeapVoxel getSmallestEqual()
        {
            if (nn <= 0)
                return nonDefEntry;

            HeapVoxel min = heap[0];
            nn--;
            downHeapEqual(heap[nn], 0);

            return min;

        }


        /// <summary>
        /// Updates an entry in the heap only when the new value is smaller
        /// </summary>
        /// <param name="h">The HeapVoxel to be updated</param>
        /// <param name="i">Position in heap</param>
        public void updateToSmallerSortValue(HeapVoxel h, int i)
        {
            // h.dist must not exceed the dist of the entry it replaces. Only upward sifting is
            // done here.
            heap[i] = h;
            //position i has now smaller value and need to go upwards
            //in heap if necessary
            upHeap(h, i);
        }

        /// <summary>
        /// Find an entry in the heap according to the value of x, y and z fields
        /// </summary>
        /// <param name="h">The HeapVoxel with specific x, y and z values</param>
        /// <returns>the index of the HeapVoxel with the same location</returns>
        public int findEntryByCoordinate(HeapVoxel h)
        {
			// This is a linear scan over the live entries. insert does not reject duplicates, so
			// several entries may share coordinates; this returns the one with the lowest index.
			int i;
            for (i = 0; i < nn; i++)
            {

              if (heap[i].x == h.x && heap[i].y == h.y && heap[i].z == h.z)
                    break;
            }
            if (i >= nn) return -1; //not found
            return i;
        }
        public int findEntryByCoordinateFromTop(HeapVoxel h)
        {
            int i;
            // With duplicate coordinates, scanning from the end returns the highest index.
            for (i = nn-1; i >= 0; i--)
            {

              if (heap[i].x == h.x && heap[i].y == h.y && heap[i].z == h.z)
                    break;
            }
            if (i < 0) return -1; //not found
            return i;
        }

        public void update(HeapVoxel hh, int ii)
        {
            // The entry is replaced only when the new dist is strictly smaller. Equal or larger
            // values are ignored, so the entry can only move up.
            if (hh.dist < heap[ii].dist)
            {
                heap[ii] = hh;
                upHeap(hh, ii);
            }
        }

        /// <summary>
        /// A recursive method to sort HeapVoxel h to the appropriate location in a min heap defined by
        /// its dist value
        /// </summary>
        /// <param name="h">The input HeapVoxel</param>
        /// <param name="n">The top of the heap</param>
        private void upHeap(HeapVoxel h, int n)
        {
            if (n == 0) //at the top already
            {
                heap[n] = h;
                return;
            }
            // The comparison is strict, so a parent of equal dist is moved down and the new entry
            // rises above earlier ties.
            if (heap[(n - 1) / 2].dist < h.dist)
            //new h has higher value than parent, just enter here
            {
                heap[n] = h;
                return;
            }
            // The parent is shifted down into the hole and h is written once at its final slot,
            // instead of being swapped at every level. Recursion depth is about log2(nn).
            heap[n] = heap[(n - 1) / 2]; //move parent downwards
            upHeap(h, (n - 1) / 2);        //bubble up new h possibly 
            //to the parent's place        
        }

        private void upHeapEqual(HeapVoxel h, int n)
        {
            if (n == 0) //at the top already
            {
                heap[n] = h;
                return;
            }
            if (heap[(n - 1) / 2].dist <= h.dist)
            //new h has higher value than parent, just enter here
            {
                heap[n] = h;
                return;
            }
            heap[n] = heap[(n - 1) / 2]; //move parent downwards
            upHeapEqual(h, (n - 1) / 2);        //bubble up new h possibly 
            //to the parent's place        
        }

        /// <summary>
        /// Sorts the lower nodes of the heap holding value h on top. The number of lower nodes in the heap
        /// is one less after this method is called.
        /// </summary>
        /// <param name="h">The HeapVoxel to be sorted</param>
        /// <param name="n">The top of the heap</param>
        private void downHeap(HeapVoxel h, int n)
        {           
            if (2 * n + 1 >= nn) //node has no child
            {
                heap[n] = h;
                return;
            }

            int q = 2 * n + 1;
            // When both children are equal, the right child is chosen.
            if ((2 * n + 2 < nn) &&

                (heap[2 * n + 1].dist >= heap[2 * n + 2].dist)) //select smaller child
            {
                q = 2 * n + 2;
            }

            // On equal dist, h stays above the child.
            if (heap[q].dist >= h.dist) //if both children are greater, h is at right place → break
            {
                heap[n] = h;
                return;
            }

            heap[n] = heap[q]; //swap heap[n] with its smaller child        
            downHeap(h, q);      //to preserve the heap property for heap[n], h is moved
            //one place downwards
        }

        private void downHeapEqual(HeapVoxel h, int n)
        {
            if (2 * n + 1 >= nn) //node has no child
            {
                heap[n] = h;
                return;
            }

            int q = 2 * n + 1;
            // When both children are equal, the left child is chosen here.
            if ((2 * n + 2 < nn) &&

                (heap[2 * n + 1].dist > heap[2 * n + 2].dist)) //select smaller child
            {
                q = 2 * n + 2;
            }

            // On equal dist, h keeps sinking below the child.
            if (heap[q].dist > h.dist) //if both children are greater, h is at right place → break
            {
                heap[n] = h;
                return;
            }

            heap[n] = heap[q]; //swap heap[n] with its smaller child        
            downHeapEqual(h, q);      //to preserve the heap property for heap[n], h is moved
            //one place downwards
        }
        /// <summary>
        /// This appends without sifting, so the contents follow stack order, not heap order. Pair
        /// it with getNextLIFO, not with the sorted pops.
        /// </summary>
        public bool insertLIFO(HeapVoxel h)
        {
            if (nn >= heap.Length)
            {
                //resize heap
                int newHeapSize = heap.Length + increment;
                HeapVoxel[] newHeap = new HeapVoxel[newHeapSize];
                for (int i = 0; i < heap.Length; i++)
                {
                    newHeap[i] = heap[i];
                }
                heap = newHeap;
                heapSize = newHeapSize;
            }

            heap[nn] = h;

            nn++;

            return true;
        }

        public HeapVoxel getNextLIFO()
        {
            if (nn <= 0)
                return nonDefEntry;

            // This returns the most recently appended entry, or nonDefEntry when empty.
            HeapVoxel min = heap[nn - 1];
            nn--;


            return min;

        }
    }
}
