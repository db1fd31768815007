namespace ILNumerics.Core
{
    /// <summary>
    /// Hands out arrays. Nothing returns arrays to it, so each request is a new array.
    /// </summary>
    class ILMemoryPool
    {
        /// <summary>
        /// The one pool that the library asks for arrays.
        /// </summary>
        public static readonly ILMemoryPool Pool = new ILMemoryPool();

        /// <summary>
        /// Returns a new array of the given length.
        /// </summary>
        public T[] New<T>(int length)
        {
            return new T[length];
        }
    }
}
