using Geometry;

namespace ImageClasses
{
    /// <summary>
    /// Interface for data with heap sortable attribute (integer version)
    /// </summary>
    public interface IIntHeapSortable
    {
        /// <summary>
        /// position in the heap sorted list
        /// </summary>
        IntPoint2D HeapPos { get; set; }
        /// <summary>
        /// Integer sort key; the position here is a 2D point rather than a single index.
        /// </summary>
        int SortVal { get; set; }
    }
}
