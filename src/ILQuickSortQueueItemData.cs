namespace ILNumerics.Algorithms
{
    /// <summary>
    /// The range that a sort worker hands to a thread-pool worker. The element offsets lo and hi
    /// are both included; the array and the stride travel in the callback.
    /// </summary>
    struct ILQuickSortQueueItemData
    {
        public int lo;
        public int hi;
    }
}
