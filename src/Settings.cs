namespace ILNumerics.Sys
{
    /// <summary>
    /// Tuning values read by the sort workers and their entry points.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// Ranges that span fewer strides than this are finished by insertion sort. The partition
        /// step needs three slots (lo, lo+inc and hi), so it must never be below 2.
        /// </summary>
        public static int s_minimumQuicksortLength = 10;

        /// <summary>
        /// Parts holding more elements than this may be handed to thread-pool workers.
        /// </summary>
        public static int s_minParallelElement2Count = 5000;

        /// <summary>
        /// Pending ranges on one worker's explicit stack, which takes two ints per range.
        /// </summary>
        public static int s_maxSafeQuicksortRecursionDepth = 50;
    }
}
