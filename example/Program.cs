using ILNumerics.Algorithms;
using System;
using System.Linq;

namespace Example
{
    /// <summary>
    /// Sorts the whole numbers given as arguments ascending and prints each with the position it
    /// came from, which the index array carries through the sort.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ulong[] values = args.Select(ulong.Parse).ToArray();
            double[] positions = Enumerable.Range(0, values.Length).Select(i => (double)i).ToArray();
            ILQuickSort.QuickSortAscIDXMT(values, positions, 0, values.Length - 1, 1);
            for (int i = 0; i < values.Length; i++)
                Console.WriteLine($"{values[i]} (from position {positions[i]})");
        }
    }
}
