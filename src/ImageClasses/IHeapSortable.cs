namespace ImageClasses
{
    /// <summary>
    /// Interface for data with heap sortable attribute
    /// </summary>
    public interface IHeapSortable
    {
        /// <summary>
        /// position in the heap sorted list
        /// </summary>
        int HeapPos
        {
            get;
            set;
        }

        /// <summary>
        /// The heap orders items by this value, a float key unlike IIntHeapSortable's int key.
        /// </summary>
        float SortVal
        {
            get;
            set;
        }
    }
}
