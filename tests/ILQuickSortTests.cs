using ILNumerics.Algorithms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ILNumerics.Algorithms.Tests
{
    /// <summary>
    /// All sorts share the one counter s_threadCount, so the tests stay in this one class, whose
    /// tests xunit runs one after another.
    /// </summary>
    public class ILQuickSortTests
    {
        static readonly Random s_rnd = new Random(7);

        /// <summary>
        /// The seven jobs, each called as a user calls it: values, indices (ignored by the two
        /// without), lo, hi, inc.
        /// </summary>
        static readonly Dictionary<string, Action<Array, double[], int, int, int>> s_jobs = new()
        {
            ["QuickSortAscMT(ulong[])"] = (v, x, lo, hi, inc) => ILQuickSort.QuickSortAscMT((ulong[])v, lo, hi, inc),
            ["QuickSortDescMT(ulong[])"] = (v, x, lo, hi, inc) => ILQuickSort.QuickSortDescMT((ulong[])v, lo, hi, inc),
            ["QuickSortAscIDXMT(ulong[])"] = (v, x, lo, hi, inc) => ILQuickSort.QuickSortAscIDXMT((ulong[])v, x, lo, hi, inc),
            ["QuickSortDescIDXMT(ulong[])"] = (v, x, lo, hi, inc) => ILQuickSort.QuickSortDescIDXMT((ulong[])v, x, lo, hi, inc),
            ["QuickSortDescMT(double[])"] = (v, x, lo, hi, inc) => ILQuickSort.QuickSortDescMT((double[])v, lo, hi, inc),
            ["QuickSortAscIDXMT(double[])"] = (v, x, lo, hi, inc) => ILQuickSort.QuickSortAscIDXMT((double[])v, x, lo, hi, inc),
            ["QuickSortDescIDXMT(double[])"] = (v, x, lo, hi, inc) => ILQuickSort.QuickSortDescIDXMT((double[])v, x, lo, hi, inc),
        };

        public static IEnumerable<object[]> Jobs => s_jobs.Keys.Select(job => new object[] { job });

        [Theory, MemberData(nameof(Jobs))]
        public void SortsRandomValuesWithRepeats(string job) => SortAndCheck(job, 1000, 0, 1);

        [Theory, MemberData(nameof(Jobs))]
        public void StridedCallLeavesTheOtherSlotsUntouched(string job) => SortAndCheck(job, 3001, 2, 3);

        [Theory, MemberData(nameof(Jobs))]
        public void RangeLargeEnoughForWorkersIsSortedWhenTheCallReturns(string job) => SortAndCheck(job, 100000, 0, 1);

        [Theory, MemberData(nameof(Jobs))]
        public void ZeroAndOneElementArraysComeBackUnchanged(string job)
        {
            SortAndCheck(job, 0, 0, 1);
            SortAndCheck(job, 1, 0, 1);
        }

        /// <summary>
        /// Sorts vec[lo], vec[lo+inc], ... of n random values with repeats (and negative ones, for
        /// doubles) by the job, and checks the result against LINQ's sort: the strided slots in
        /// order, the others untouched, and each index naming its value's original position.
        /// </summary>
        static void SortAndCheck(string job, int n, int lo, int inc)
        {
            bool descending = job.Contains("Desc"), withIdx = job.Contains("IDX");
            Array vec = job.Contains("double")
                ? Enumerable.Range(0, n).Select(_ => (s_rnd.Next(n / 4 + 1) - n / 8) * 0.25).ToArray()
                : Enumerable.Range(0, n).Select(_ => (ulong)s_rnd.Next(n / 4 + 1) * 0x9E3779B97F4A7C15UL).ToArray();
            Array original = (Array)vec.Clone();
            double[] idx = withIdx ? Enumerable.Range(0, n).Select(i => (double)i).ToArray() : null;
            int hi = lo + (n - 1 - lo) / inc * inc;
            int[] strided = Enumerable.Range(0, n).Where(k => k >= lo && k <= hi && (k - lo) % inc == 0).ToArray();
            var ordered = strided.Select(k => original.GetValue(k)).OrderBy(v => v).ToList();
            if (descending)
                ordered.Reverse();
            Array expected = (Array)original.Clone();
            for (int i = 0; i < strided.Length; i++)
                expected.SetValue(ordered[i], strided[i]);

            // The expected values are ready before the call, so the check follows its return at once
            // and sees any worker that is still sorting.
            s_jobs[job](vec, idx, lo, hi, inc);
            Assert.Equal(expected.Cast<object>(), vec.Cast<object>());
            if (withIdx)
            {
                Assert.Equal(vec.Cast<object>(), idx.Select(i => original.GetValue((int)i)));
                Assert.Equal(Enumerable.Range(0, n), idx.Select(i => (int)i).OrderBy(i => i));
            }
        }
    }
}
