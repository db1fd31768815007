/*
 * Sorts a strided slice of a double or ulong array in place, ascending or descending; the IDX
 * forms move a parallel double index array along with every value move. Each public entry point
 * pins its arrays, counts the calling thread as one worker in s_threadCount, runs the matching
 * private worker on the slice, then removes itself and spins until the count reaches zero. A
 * worker loops: a short range is finished by insertion sort and the next range is popped from its
 * thread-static stack, while a longer one is split around a median-of-three pivot. The part that
 * is not larger then goes to the thread pool or onto the stack, and the worker carries on with the
 * other part. Pool callbacks run the same worker on their own range, and no two threads ever hold
 * overlapping ranges.
 */
using ILNumerics.Core;
using ILNumerics.Sys;
using System;
using System.Threading;

namespace ILNumerics.Algorithms
{
    unsafe partial class ILQuickSort
    {
        /// <summary>
        /// Top of this thread's explicit stack of pending ranges, -1 when it is empty. Thread-static,
        /// because the caller and every pool worker sort their own ranges at the same time.
        /// </summary>
        [ThreadStatic]
        static int s_quickSortStackPos;

        /// <summary>
        /// This thread's explicit stack: hi, then lo, of each pending range. The workers create it
        /// lazily, so a thread that never pushes a range never allocates it.
        /// </summary>
        [ThreadStatic]
        static int[] s_quickSortStackMT;

        /// <summary>
        /// Workers still sorting, the calling thread included. Shared by all threads, so that the
        /// entry point can wait until it drops to zero.
        /// </summary>
        static int s_threadCount;

        /// <summary>
        /// Sorts vec[lo], vec[lo+inc], ... vec[hi] in descending order in place; hi is inclusive
        /// and both bounds must lie on the stride grid. It returns once this thread's own share is
        /// done, meaning its current range and everything it pushed on its stack. Ranges it queued
        /// to the pool may still be running at that point, and only the entry point's wait on
        /// s_threadCount covers them.
        /// </summary>
        static unsafe void QuickSortDesc_ITMT_noNaN(double* vec, int lo, int hi, int inc)
        {
            // The two delegates are built on first use, capture vec and inc, and are then reused
            // for every range this call queues. The bounds travel in the state object, so one
            // delegate can serve many queued ranges at once.
            WaitCallback callBack1 = null;
            WaitCallback callBack2 = null;
            // The stack array is thread-static and outlives a call on pool threads, so the
            // position is reset first and stale entries from an earlier sort are ignored.
            s_quickSortStackPos = -1;
            // Each pass either finishes a short range and pops the next one, or partitions and
            // narrows lo or hi to one part. The loop is left only through the return taken when
            // the stack is empty.
            while (true)
            {
                // The span is measured in stride units: hi - lo equals (count - 1) * inc. With inc
                // 3 and five elements the span is 12, which is below s_minimumQuicksortLength * 3
                // whenever that setting exceeds 4. An empty part left by a partition has hi < lo,
                // so it also lands here, and the insertion loop then does nothing.
                if ((hi - lo) < Settings.s_minimumQuicksortLength * inc)
                {
                    // insertion sort for smaller arrays. Expected to perform faster 
                    // than continue recursive process
                    for (int i = lo + inc; i <= hi; i += inc)
                    {
                        // v is held aside because its slot gets overwritten as smaller elements
                        // are shifted right.
                        var v = vec[i];
                        int j;
                        // The scan walks left by one stride at a time and moves each element
                        // smaller than v one stride to the right. It stops at the first element >=
                        // v, so equal values keep their order within this pass. Example with inc
                        // 1, [9, 4, 7] and v = 7: 4 moves to slot 2, 9 stops the scan at j = 0,
                        // and 7 goes to slot 1, giving [9, 7, 4].
                        for (j = i - inc; j >= lo; j -= inc)
                        {
                            double JMinus1 = vec[j];
                            if (JMinus1 >= v)
                                break;
                            vec[j + inc] = JMinus1;
                        }
                        // j stops one stride before the gap, or at lo - inc when v is the largest
                        // value seen so far, hence the write at j + inc.
                        vec[j + inc] = v;
                    }
                    // An empty stack means this thread's share is done. Ranges handed to the pool
                    // are not tracked here but in s_threadCount.
                    if (s_quickSortStackPos < 0)
                        return;
                    // lo was pushed last, so it is popped first and hi second.
                    lo = s_quickSortStackMT[s_quickSortStackPos--];
                    hi = s_quickSortStackMT[s_quickSortStackPos--];
                }
                else
                {
                    // The offset is divided by inc before halving so that the midpoint stays on
                    // the stride grid. With lo 0, hi 18 and inc 2: 18 / 2 = 9, 9 / 2 = 4, 4 * 2 =
                    // 8, so the middle sample is element 8, the fifth of ten. Halving 18 directly
                    // would give 9, which lies between two elements.
                    int lo_mid = lo + ((hi - lo) / inc / 2 * inc);
                    double swap;
                    // All three samples are read into locals before any write, because the next
                    // line overwrites the middle slot.
                    double A_lo = vec[lo]; double A_lo_mid = vec[lo_mid]; double A_hi = vec[hi];
                    // The value at lo + inc moves into the middle slot, which frees lo + inc for
                    // the median. If lo_mid equals lo + inc this copies the slot onto itself, and
                    // the sample is still safe in A_lo_mid.
                    vec[lo_mid] = vec[lo + inc];
                    // The median of three for descending order puts the largest sample at lo, the
                    // smallest at hi and the median at lo + inc. Example with samples 3, 9, 5 at
                    // lo, middle and hi: 3 < 9, 3 < 5 and 5 < 9, so lo gets 9, hi gets 3 and lo +
                    // inc gets the pivot 5.
                    if (A_lo < A_lo_mid)
                    {
                        // A_lo is the smallest sample here, so it goes to hi in both inner cases.
                        if (A_lo < A_hi)
                        {
                            if (A_hi < A_lo_mid)
                            {
                                vec[hi] = A_lo; vec[lo] = A_lo_mid; vec[lo + inc] = A_hi;
                            }
                            else
                            {
                                vec[hi] = A_lo; vec[lo] = A_hi; vec[lo + inc] = A_lo_mid;
                            }
                        }
                        else
                        {
                            // Order here is A_hi <= A_lo < A_lo_mid. hi already holds the smallest
                            // value, so only lo and lo + inc change.
                            vec[lo] = A_lo_mid; vec[lo + inc] = A_lo;
                        }
                    }
                    else if (A_lo_mid < A_hi)
                    {
                        // Here A_lo_mid is no larger than A_lo and below A_hi, so it is the
                        // smallest sample and goes to hi. The larger of A_lo and A_hi takes lo,
                        // and the other becomes the median.
                        vec[hi] = A_lo_mid;
                        // When A_hi < A_lo, lo keeps its own value and only the median slot is
                        // written.
                        if (A_hi < A_lo) { vec[lo + inc] = A_hi; }
                        else { vec[lo + inc] = A_lo; vec[lo] = A_hi; }
                    }
                    else
                    { vec[lo + inc] = A_lo_mid; }

                    // The scans start past lo and lo + inc, whose values are already placed. hi
                    // holds a value <= pivot and stops the left scan, and the pivot at lo + inc
                    // stops the right scan, so neither pointer needs a bounds check.
                    double* pv_left = vec + lo + inc, pv_right = vec + hi;
                    // The pivot value is kept in a local because its slot is overwritten when the
                    // pivot is moved into place at the end.
                    double pivotVal = *pv_left;
                    while (true)
                    {
                        // The pointer advances before the test, so the left scan passes over
                        // elements greater than the pivot, which already belong on the left side.
                        pv_left += inc;
                        // An element <= pivot has been found on the left. Equal elements stop both
                        // scans, so a run of values equal to the pivot is split between the two
                        // sides instead of piling up on one side.
                        if (*pv_left <= pivotVal)
                        {
                            // The right scan passes over elements below the pivot, which already
                            // belong on the right side.
                            do { pv_right -= inc; }
                            while (*pv_right < pivotVal); // the stopper for >= is the pivot at lo+inc

                            // Once the pointers have crossed, every slot below pv_left holds a
                            // value >= pivot and every slot above pv_right holds a value <= pivot.
                            if (pv_right < pv_left)
                                break;

                            // The swap sends the <= pivot value to the right and the >= pivot
                            // value to the left. The swapped values then stop the next scans from
                            // running past them.
                            swap = *pv_left;
                            *pv_left = *pv_right;
                            *pv_right = swap;
                        }
                    }
                    // move pivot 
                    vec[lo + inc] = *pv_right; *pv_right = pivotVal;

                    // The pointer differences become element offsets from vec again. re is the
                    // final slot of the pivot, and the two parts still to sort are lo..re-inc and
                    // le..hi. Since re < le, the parts do not share any slot.
                    int le = (int)(pv_left - vec), re = (int)(pv_right - vec);
                    // Compares the right span hi - le + inc with the left span re - lo. Example
                    // with lo 0, hi 18, inc 2, re 6 and le 8: the right span 12 is not below the
                    // left span 6, so the else branch hands off 0..4 (three elements) and this
                    // thread continues with 8..18 (six elements). When the left part is larger,
                    // the right part is handed off instead.
                    if ((hi - le + inc) < (re - lo))
                    {
                        // The right part is handed to the pool only while fewer than 100 workers
                        // are counted and the left part, which this thread keeps, holds more than
                        // s_minParallelElement2Count elements. Otherwise the right part is pushed
                        // on this thread's stack.
                        if (s_threadCount < 100 && (re - lo) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            // The struct is boxed when passed as the state object, so each queued
                            // range keeps its own copy of the bounds.
                            ILQuickSortQueueItemData item;
                            item.lo = le; item.hi = hi;
                            if (callBack1 == null)
                                callBack1 = o =>
                                {
                                    // Unboxes the bounds that were stored when the range was
                                    // queued.
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts its range with its own thread-static
                                    // stack and may queue further ranges, each of which is counted
                                    // before it is queued.
                                    ILQuickSort.QuickSortDesc_ITMT_noNaN(vec, data.lo, data.hi, inc);
                                    // The count drops only after the whole range, including
                                    // everything the pool thread pushed, is sorted.
                                    Interlocked.Decrement(ref s_threadCount);
                                };

                            // The queued range and the range this thread keeps are disjoint, so
                            // both write through vec at the same time without locking.
                            ThreadPool.QueueUserWorkItem(callBack1, item);
                        }
                        else
                        {
                            // The stack is created on the first push and holds 100 ints, which is
                            // 50 pending hi/lo pairs.
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // hi is pushed first so that lo lies on top, matching the pop order
                            // above.
                            s_quickSortStackMT[++s_quickSortStackPos] = hi;
                            s_quickSortStackMT[++s_quickSortStackPos] = le;
                        }
                        // This thread continues with the left part. The pivot at re is already in
                        // its final place and is excluded.
                        hi = re - inc;
                    }
                    else
                    {
                        // This is the mirror case: the right part is at least as large as the left
                        // part. The left part is handed off and the threshold is checked against
                        // the right part's element count.
                        if (s_threadCount < 100 && (hi - le + inc) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            // The handed-off left part ends one stride before the pivot.
                            item.lo = lo; item.hi = re - inc;
                            if (callBack2 == null)
                                callBack2 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    ILQuickSort.QuickSortDesc_ITMT_noNaN(vec, data.lo, data.hi, inc);
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            // The second delegate differs from the first only in which branch
                            // queues it, and it is likewise reused for later left parts.
                            ThreadPool.QueueUserWorkItem(callBack2, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the left part as a hi/lo pair, with lo on top.
                            s_quickSortStackMT[++s_quickSortStackPos] = re - inc;
                            s_quickSortStackMT[++s_quickSortStackPos] = lo;
                        }
                        // This thread continues with the right part, from the first slot after the
                        // pivot up to hi.
                        lo = le;
                    }
                }
            }
        }

        /// <summary>
        /// Ascending form for doubles. Every move, shift and swap of vec is repeated at the same
        /// offset in vecIdx, so vecIdx must be readable and writable at every offset from lo to hi
        /// on the same stride grid. The split, hand-off and stack rules are the same as in the
        /// descending double sort.
        /// </summary>
        static unsafe void QuickSortAscIDX_ITMT_noNaN(double* vec, double* vecIdx, int lo, int hi, int inc)
        {
            WaitCallback callBack1 = null;
            WaitCallback callBack2 = null;
            // The thread-static stack is reset, as in every worker, because a pool thread keeps
            // its stack array between work items.
            s_quickSortStackPos = -1;
            while (true)
            {
                // The span is checked in stride units, so a part with hi < lo left by a partition
                // also ends here and does no work.
                if ((hi - lo) < Settings.s_minimumQuicksortLength * inc)
                {
                    // insertion sort for smaller arrays. Expected to perform faster 
                    // than continue recursive process
                    for (int i = lo + inc; i <= hi; i += inc)
                    {
                        // The index belonging to v is held aside too, because both slots get
                        // overwritten by the shifting.
                        var v = vec[i]; var vi = vecIdx[i];
                        int j;
                        for (j = i - inc; j >= lo; j -= inc)
                        {
                            double JMinus1 = vec[j];
                            // For ascending order the scan stops at the first element <= v, so
                            // only strictly larger elements shift right. Example with inc 1, keys
                            // [2, 8, 5] and v = 5: 8 moves to slot 2, 2 stops the scan, and 5
                            // lands in slot 1 together with its index.
                            if (JMinus1 <= v)
                                break;
                            // The index moves with its key, so each index stays paired with the
                            // value it came with.
                            vec[j + inc] = JMinus1; vecIdx[j + inc] = vecIdx[j];
                        }
                        // Places v and its index in the gap that the shifting left open.
                        vec[j + inc] = v; vecIdx[j + inc] = vi;
                    }
                    if (s_quickSortStackPos < 0)
                        return;
                    // lo is popped first and hi second, the reverse of the push order.
                    lo = s_quickSortStackMT[s_quickSortStackPos--];
                    hi = s_quickSortStackMT[s_quickSortStackPos--];
                }
                else
                {
                    // The midpoint lies on the stride grid, as in the other workers.
                    int lo_mid = lo + ((hi - lo) / inc / 2 * inc);
                    double swap; double swapIdx;
                    double A_lo = vec[lo]; double A_lo_mid = vec[lo_mid]; double A_hi = vec[hi];
                    // The three index samples are saved for the same reason as the keys: the next
                    // line overwrites the middle slot in both arrays.
                    double A_Idx_lo = vecIdx[lo]; double A_Idx_lo_mid = vecIdx[lo_mid]; double A_Idx_hi = vecIdx[hi];
                    vec[lo_mid] = vec[lo + inc]; vecIdx[lo_mid] = vecIdx[lo + inc];
                    // For ascending order the smallest sample goes to lo, the largest to hi and
                    // the median to lo + inc. Example with 7, 2, 4: 7 > 2, 7 > 4 and 4 > 2, so lo
                    // gets 2, hi gets 7 and the pivot is 4, each written with its own index.
                    if (A_lo > A_lo_mid)
                    {
                        if (A_lo > A_hi)
                        {
                            if (A_hi > A_lo_mid)
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_lo_mid;
                                vec[lo + inc] = A_hi;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_lo_mid;
                                vecIdx[lo + inc] = A_Idx_hi;
                            }
                            else
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_hi;
                                vec[lo + inc] = A_lo_mid;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_hi;
                                vecIdx[lo + inc] = A_Idx_lo_mid;
                            }
                        }
                        else
                        {
                            // Order here is A_hi >= A_lo > A_lo_mid. hi already holds the largest
                            // value, so only lo and lo + inc are exchanged, and their indices with
                            // them.
                            vec[lo] = A_lo_mid;
                            vec[lo + inc] = A_lo;
                            vecIdx[lo] = A_Idx_lo_mid;
                            vecIdx[lo + inc] = A_Idx_lo;
                        }
                    }
                    else if (A_lo_mid > A_hi)
                    {
                        // A_lo_mid is the largest sample here, so it goes to hi together with its
                        // index.
                        vec[hi] = A_lo_mid;
                        vecIdx[hi] = A_Idx_lo_mid;
                        if (A_hi > A_lo)
                        {
                            vec[lo + inc] = A_hi; vecIdx[lo + inc] = A_Idx_hi;
                        }
                        else
                        {
                            vec[lo + inc] = A_lo; vec[lo] = A_hi;
                            vecIdx[lo + inc] = A_Idx_lo; vecIdx[lo] = A_Idx_hi;
                        }
                    }
                    else
                    {
                        // The middle sample is already the median, and hi and lo keep their
                        // values.
                        vec[lo + inc] = A_lo_mid; vecIdx[lo + inc] = A_Idx_lo_mid;
                    }

                    // hi holds a value >= pivot and stops the left scan; the pivot at lo + inc
                    // stops the right scan.
                    double* pv_left = vec + lo + inc, pv_right = vec + hi;
                    double* pv_leftIdx = vecIdx + lo + inc, pv_rightIdx = vecIdx + hi;
                    double pivotVal = *pv_left;
                    // The pivot's index is kept so that it can be written next to the pivot at its
                    // final slot.
                    double pivotIdx = *pv_leftIdx;

                    while (true)
                    {
                        // The index pointer advances in step so that it always addresses the same
                        // offset as the key pointer.
                        pv_left += inc; pv_leftIdx += inc;
                        // The left scan passes over keys below the pivot and stops at one >=
                        // pivot. The right scan below stops at one <= pivot, so keys equal to the
                        // pivot stop both scans.
                        if (*pv_left >= pivotVal)
                        {
                            do { pv_right -= inc; pv_rightIdx -= inc; }
                            while (*pv_right > pivotVal);

                            // Crossed pointers mean every slot below pv_left holds a key <= pivot
                            // and every slot above pv_right holds a key >= pivot.
                            if (pv_right < pv_left)
                                break;

                            swap = *pv_left;
                            *pv_left = *pv_right;
                            *pv_right = swap;

                            // The index swap mirrors the key swap above, which keeps every key
                            // paired with its index.
                            swapIdx = *pv_leftIdx;
                            *pv_leftIdx = *pv_rightIdx;
                            *pv_rightIdx = swapIdx;
                        }
                    }
                    // move pivot 
                    vec[lo + inc] = *pv_right; *pv_right = pivotVal;
                    // The pivot's index lands at the pivot's final slot re. The key that moves to
                    // lo + inc brings its index along.
                    vecIdx[lo + inc] = *pv_rightIdx; *pv_rightIdx = pivotIdx;

                    // The parts left to sort are lo..re-inc and le..hi; both are disjoint in vec
                    // and in vecIdx.
                    int le = (int)(pv_left - vec), re = (int)(pv_right - vec);
                    // The part that is not larger is handed off or pushed, and this thread keeps
                    // the other part.
                    if ((hi - le + inc) < (re - lo))
                    {
                        // The right part goes to the pool under the same limits as in the
                        // descending sort: fewer than 100 workers and a kept part longer than
                        // s_minParallelElement2Count.
                        if (s_threadCount < 100 && (re - lo) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = le; item.hi = hi;
                            if (callBack1 == null)
                                callBack1 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The callback passes the same vec and vecIdx pointers, so the
                                    // pool thread sorts its slice of both arrays.
                                    ILQuickSort.QuickSortAscIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    // The count drops only once the queued range is completely
                                    // sorted.
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack1, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the right part as a hi/lo pair on this thread's stack.
                            s_quickSortStackMT[++s_quickSortStackPos] = hi;
                            s_quickSortStackMT[++s_quickSortStackPos] = le;
                        }
                        hi = re - inc;
                    }
                    else
                    {
                        // This is the mirror case: the left part is handed off and the right part
                        // is kept.
                        if (s_threadCount < 100 && (hi - le + inc) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = lo; item.hi = re - inc;
                            if (callBack2 == null)
                                callBack2 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // Sorts the handed-off left part and its indices on a pool
                                    // thread.
                                    ILQuickSort.QuickSortAscIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack2, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the left part, which ends before the pivot, as a hi/lo pair.
                            s_quickSortStackMT[++s_quickSortStackPos] = re - inc;
                            s_quickSortStackMT[++s_quickSortStackPos] = lo;
                        }
                        lo = le;
                    }
                }
            }
        }

        /// <summary>
        /// Descending form for doubles with a companion index array. The comparisons are those of
        /// the descending double sort, and every key move is mirrored in vecIdx at the same offset.
        /// </summary>
        static unsafe void QuickSortDescIDX_ITMT_noNaN(double* vec, double* vecIdx, int lo, int hi, int inc)
        {
            WaitCallback callBack1 = null;
            WaitCallback callBack2 = null;
            // Resets the thread-static stack because pool threads keep their stack array between
            // work items.
            s_quickSortStackPos = -1;
            while (true)
            {
                if ((hi - lo) < Settings.s_minimumQuicksortLength * inc)
                {
                    // insertion sort for smaller arrays. Expected to perform faster 
                    // than continue recursive process
                    for (int i = lo + inc; i <= hi; i += inc)
                    {
                        // The key and its index are both held aside before shifting begins.
                        var v = vec[i]; var vi = vecIdx[i];
                        int j;
                        for (j = i - inc; j >= lo; j -= inc)
                        {
                            double JMinus1 = vec[j];
                            // Keys smaller than v shift right with their indices, and the scan
                            // stops at the first key >= v. Example with inc 1, keys [6, 1, 3] and
                            // v = 3: 1 moves to slot 2 and the result is [6, 3, 1], with the index
                            // of 3 in slot 1.
                            if (JMinus1 >= v)
                                break;
                            vec[j + inc] = JMinus1; vecIdx[j + inc] = vecIdx[j];
                        }
                        vec[j + inc] = v; vecIdx[j + inc] = vi;
                    }
                    if (s_quickSortStackPos < 0)
                        return;
                    lo = s_quickSortStackMT[s_quickSortStackPos--];
                    hi = s_quickSortStackMT[s_quickSortStackPos--];
                }
                else
                {
                    // The middle sample stays on the stride grid: lo 4, hi 16, inc 3 gives (12 /
                    // 3) / 2 * 3 = 6, so lo_mid is 10.
                    int lo_mid = lo + ((hi - lo) / inc / 2 * inc);
                    double swap; double swapIdx;
                    double A_lo = vec[lo]; double A_lo_mid = vec[lo_mid]; double A_hi = vec[hi];
                    // The index samples are read before the middle slot is overwritten on the next
                    // line.
                    double A_Idx_lo = vecIdx[lo]; double A_Idx_lo_mid = vecIdx[lo_mid]; double A_Idx_hi = vecIdx[hi];
                    vec[lo_mid] = vec[lo + inc]; vecIdx[lo_mid] = vecIdx[lo + inc];
                    // The largest sample goes to lo, the smallest to hi and the median to lo +
                    // inc, each with its own index. Example with 2, 8, 5: 2 < 8, 2 < 5 and 5 < 8,
                    // so lo gets 8, hi gets 2 and the pivot is 5.
                    if (A_lo < A_lo_mid)
                    {
                        if (A_lo < A_hi)
                        {
                            if (A_hi < A_lo_mid)
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_lo_mid;
                                vec[lo + inc] = A_hi;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_lo_mid;
                                vecIdx[lo + inc] = A_Idx_hi;
                            }
                            else
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_hi;
                                vec[lo + inc] = A_lo_mid;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_hi;
                                vecIdx[lo + inc] = A_Idx_lo_mid;
                            }
                        }
                        else
                        {
                            // Order here is A_hi <= A_lo < A_lo_mid, so hi keeps its key and index
                            // unchanged.
                            vec[lo] = A_lo_mid;
                            vec[lo + inc] = A_lo;
                            vecIdx[lo] = A_Idx_lo_mid;
                            vecIdx[lo + inc] = A_Idx_lo;
                        }
                    }
                    else if (A_lo_mid < A_hi)
                    {
                        // A_lo_mid is the smallest sample here and moves to hi with its index.
                        vec[hi] = A_lo_mid;
                        vecIdx[hi] = A_Idx_lo_mid;
                        if (A_hi < A_lo)
                        {
                            vec[lo + inc] = A_hi; vecIdx[lo + inc] = A_Idx_hi;
                        }
                        else
                        {
                            vec[lo + inc] = A_lo; vec[lo] = A_hi;
                            vecIdx[lo + inc] = A_Idx_lo; vecIdx[lo] = A_Idx_hi;
                        }
                    }
                    else
                    {
                        // The middle sample is the median, and lo and hi already hold the right
                        // values.
                        vec[lo + inc] = A_lo_mid; vecIdx[lo + inc] = A_Idx_lo_mid;
                    }

                    // hi holds a key <= pivot and stops the left scan, and the pivot at lo + inc
                    // stops the right scan.
                    double* pv_left = vec + lo + inc, pv_right = vec + hi;
                    double* pv_leftIdx = vecIdx + lo + inc, pv_rightIdx = vecIdx + hi;
                    double pivotVal = *pv_left;
                    // The pivot's index is saved so that it can follow the pivot to its final
                    // slot.
                    double pivotIdx = *pv_leftIdx;

                    while (true)
                    {
                        pv_left += inc; pv_leftIdx += inc;
                        // The left scan passes over keys greater than the pivot and stops at one
                        // <= pivot.
                        if (*pv_left <= pivotVal)
                        {
                            do { pv_right -= inc; pv_rightIdx -= inc; }
                            while (*pv_right < pivotVal); // the stopper for >= is the pivot at lo+inc

                            // After crossing, keys >= pivot lie below pv_left and keys <= pivot
                            // lie above pv_right.
                            if (pv_right < pv_left)
                                break;

                            swap = *pv_left;
                            *pv_left = *pv_right;
                            *pv_right = swap;

                            // The index swap mirrors the key swap, so each key keeps its index.
                            swapIdx = *pv_leftIdx;
                            *pv_leftIdx = *pv_rightIdx;
                            *pv_rightIdx = swapIdx;
                        }
                    }
                    // move pivot 
                    vec[lo + inc] = *pv_right; *pv_right = pivotVal;
                    // The pivot and its index end at re, and the key displaced to lo + inc carries
                    // its index along.
                    vecIdx[lo + inc] = *pv_rightIdx; *pv_rightIdx = pivotIdx;


                    // lo..re-inc and le..hi remain to be sorted; they share no slot in either
                    // array.
                    int le = (int)(pv_left - vec), re = (int)(pv_right - vec);
                    // Example with lo 0, hi 30, inc 3, re 21 and le 24: the right span 30 - 24 + 3
                    // = 9 is below the left span 21, so 24..30 is handed off and this thread keeps
                    // 0..18.
                    if ((hi - le + inc) < (re - lo))
                    {
                        // Queues the right part while fewer than 100 workers are counted and the
                        // kept left part exceeds the element threshold.
                        if (s_threadCount < 100 && (re - lo) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = le; item.hi = hi;
                            if (callBack1 == null)
                                callBack1 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    ILQuickSort.QuickSortDescIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    // Decrements only after the queued range and all of its pushed
                                    // work are done.
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack1, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the right part, with lo on top, for this thread to sort
                            // later.
                            s_quickSortStackMT[++s_quickSortStackPos] = hi;
                            s_quickSortStackMT[++s_quickSortStackPos] = le;
                        }
                        hi = re - inc;
                    }
                    else
                    {
                        // This is the mirror case: the right part is not smaller, so the left part
                        // is handed off.
                        if (s_threadCount < 100 && (hi - le + inc) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = lo; item.hi = re - inc;
                            if (callBack2 == null)
                                callBack2 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the left part of both arrays.
                                    ILQuickSort.QuickSortDescIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack2, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the left part, which ends one stride before the pivot.
                            s_quickSortStackMT[++s_quickSortStackPos] = re - inc;
                            s_quickSortStackMT[++s_quickSortStackPos] = lo;
                        }
                        // This thread continues with the right part.
                        lo = le;
                    }
                }
            }
        }

        /// <summary>
        /// Ascending form for ulong keys; all comparisons are unsigned. Control flow, stack use and
        /// the pool hand-off follow the descending double sort.
        /// </summary>
        static unsafe void QuickSortAsc_ITMT_noNaN(ulong* vec, int lo, int hi, int inc)
        {
            WaitCallback callBack1 = null;
            WaitCallback callBack2 = null;
            // Resets this thread's stack position, since the stack array may persist from an
            // earlier sort on the same thread.
            s_quickSortStackPos = -1;
            while (true)
            {
                // A range with at most s_minimumQuicksortLength elements, or an empty one, is
                // finished by insertion sort.
                if ((hi - lo) < Settings.s_minimumQuicksortLength * inc)
                {
                    // insertion sort for smaller arrays. Expected to perform faster 
                    // than continue recursive process
                    for (int i = lo + inc; i <= hi; i += inc)
                    {
                        var v = vec[i];
                        int j;
                        for (j = i - inc; j >= lo; j -= inc)
                        {
                            ulong JMinus1 = vec[j];
                            // The scan stops at the first key <= v, so equal keys keep their order
                            // within this pass. Example with inc 1, [3, 9, 4] and v = 4: 9 shifts
                            // right, 3 stops the scan, and the result is [3, 4, 9].
                            if (JMinus1 <= v)
                                break;
                            vec[j + inc] = JMinus1;
                        }
                        vec[j + inc] = v;
                    }
                    if (s_quickSortStackPos < 0)
                        return;
                    // Pops lo first and hi second, the reverse of the push order.
                    lo = s_quickSortStackMT[s_quickSortStackPos--];
                    hi = s_quickSortStackMT[s_quickSortStackPos--];
                }
                else
                {
                    // The midpoint stays on the stride grid, as in the double sorts.
                    int lo_mid = lo + ((hi - lo) / inc / 2 * inc);
                    ulong swap;
                    // The samples are read before the middle slot is overwritten.
                    ulong A_lo = vec[lo]; ulong A_lo_mid = vec[lo_mid]; ulong A_hi = vec[hi];
                    vec[lo_mid] = vec[lo + inc];
                    // The smallest sample goes to lo, the largest to hi and the median to lo +
                    // inc. Example with 10, 40, 20: 10 > 40 is false and 40 > 20 is true, so hi
                    // gets 40, and since 20 > 10, lo + inc gets 20 while lo keeps 10.
                    if (A_lo > A_lo_mid)
                    {
                        if (A_lo > A_hi)
                        {
                            if (A_hi > A_lo_mid)
                            {
                                vec[hi] = A_lo; vec[lo] = A_lo_mid; vec[lo + inc] = A_hi;
                            }
                            else
                            {
                                vec[hi] = A_lo; vec[lo] = A_hi; vec[lo + inc] = A_lo_mid;
                            }
                        }
                        else
                        {
                            // Order here is A_hi >= A_lo > A_lo_mid, so only lo and lo + inc
                            // change.
                            vec[lo] = A_lo_mid; vec[lo + inc] = A_lo;
                        }
                    }
                    else if (A_lo_mid > A_hi)
                    {
                        // A_lo_mid is the largest sample here and goes to hi.
                        vec[hi] = A_lo_mid;
                        if (A_hi > A_lo) { vec[lo + inc] = A_hi; }
                        else { vec[lo + inc] = A_lo; vec[lo] = A_hi; }
                    }
                    else
                    { vec[lo + inc] = A_lo_mid; }

                    // hi holds a key >= pivot and stops the left scan.
                    ulong* pv_left = vec + lo + inc, pv_right = vec + hi;
                    ulong pivotVal = *pv_left;
                    while (true)
                    {
                        pv_left += inc;
                        // The left scan passes over keys below the pivot and stops at one >=
                        // pivot.
                        if (*pv_left >= pivotVal)
                        {
                            do { pv_right -= inc; }
                            while (*pv_right > pivotVal); // the stopper for <= is the pivot at lo+inc

                            // Once crossed, keys <= pivot lie below pv_left and keys >= pivot lie
                            // above pv_right.
                            if (pv_right < pv_left)
                                break;

                            swap = *pv_left;
                            *pv_left = *pv_right;
                            *pv_right = swap;
                        }
                    }
                    // move pivot 
                    vec[lo + inc] = *pv_right; *pv_right = pivotVal;

                    // The parts left to sort are lo..re-inc and le..hi.
                    int le = (int)(pv_left - vec), re = (int)(pv_right - vec);
                    // The part that is not larger is handed off or pushed, and this thread keeps
                    // the other part.
                    if ((hi - le + inc) < (re - lo))
                    {
                        // Hands off the right part while fewer than 100 workers are counted and
                        // the kept left part holds more than s_minParallelElement2Count elements.
                        if (s_threadCount < 100 && (re - lo) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = le; item.hi = hi;
                            if (callBack1 == null)
                                callBack1 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the right part with its own stack.
                                    ILQuickSort.QuickSortAsc_ITMT_noNaN(vec, data.lo, data.hi, inc);
                                    // Decrements once the queued range is completely sorted.
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack1, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the right part, with lo on top.
                            s_quickSortStackMT[++s_quickSortStackPos] = hi;
                            s_quickSortStackMT[++s_quickSortStackPos] = le;
                        }
                        // Continues with the left part, below the pivot.
                        hi = re - inc;
                    }
                    else
                    {
                        // This is the mirror case with the left part handed off.
                        if (s_threadCount < 100 && (hi - le + inc) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = lo; item.hi = re - inc;
                            if (callBack2 == null)
                                callBack2 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the left part.
                                    ILQuickSort.QuickSortAsc_ITMT_noNaN(vec, data.lo, data.hi, inc);
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack2, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the left part, which ends before the pivot.
                            s_quickSortStackMT[++s_quickSortStackPos] = re - inc;
                            s_quickSortStackMT[++s_quickSortStackPos] = lo;
                        }
                        // Continues with the right part.
                        lo = le;
                    }
                }
            }
        }

        /// <summary>
        /// Descending form for ulong keys, using unsigned comparisons, with the same flow as the
        /// descending double sort.
        /// </summary>
        static unsafe void QuickSortDesc_ITMT_noNaN(ulong* vec, int lo, int hi, int inc)
        {
            WaitCallback callBack1 = null;
            WaitCallback callBack2 = null;
            // Resets the thread-static stack, which may hold entries from an earlier sort on this
            // thread.
            s_quickSortStackPos = -1;
            while (true)
            {
                // Ranges of up to s_minimumQuicksortLength elements, or empty ones, take the
                // insertion path.
                if ((hi - lo) < Settings.s_minimumQuicksortLength * inc)
                {
                    // insertion sort for smaller arrays. Expected to perform faster 
                    // than continue recursive process
                    for (int i = lo + inc; i <= hi; i += inc)
                    {
                        var v = vec[i];
                        int j;
                        for (j = i - inc; j >= lo; j -= inc)
                        {
                            ulong JMinus1 = vec[j];
                            // Keys smaller than v shift right, and the scan stops at the first key
                            // >= v. Example with inc 2 and elements [5, 1, 3] at offsets 0, 2 and
                            // 4: inserting 3 moves 1 to offset 4, and 3 lands at offset 2.
                            if (JMinus1 >= v)
                                break;
                            vec[j + inc] = JMinus1;
                        }
                        vec[j + inc] = v;
                    }
                    if (s_quickSortStackPos < 0)
                        return;
                    // Pops lo first and hi second.
                    lo = s_quickSortStackMT[s_quickSortStackPos--];
                    hi = s_quickSortStackMT[s_quickSortStackPos--];
                }
                else
                {
                    // The midpoint stays on the stride grid.
                    int lo_mid = lo + ((hi - lo) / inc / 2 * inc);
                    ulong swap;
                    ulong A_lo = vec[lo]; ulong A_lo_mid = vec[lo_mid]; ulong A_hi = vec[hi];
                    vec[lo_mid] = vec[lo + inc];
                    // The largest sample goes to lo, the smallest to hi and the median to lo +
                    // inc. Example with 5, 5, 1: 5 < 5 is false and 5 < 1 is false, so only lo +
                    // inc is written, with the pivot 5.
                    if (A_lo < A_lo_mid)
                    {
                        if (A_lo < A_hi)
                        {
                            if (A_hi < A_lo_mid)
                            {
                                vec[hi] = A_lo; vec[lo] = A_lo_mid; vec[lo + inc] = A_hi;
                            }
                            else
                            {
                                vec[hi] = A_lo; vec[lo] = A_hi; vec[lo + inc] = A_lo_mid;
                            }
                        }
                        else
                        {
                            // Order here is A_hi <= A_lo < A_lo_mid, so hi is unchanged.
                            vec[lo] = A_lo_mid; vec[lo + inc] = A_lo;
                        }
                    }
                    else if (A_lo_mid < A_hi)
                    {
                        // A_lo_mid is the smallest sample and goes to hi.
                        vec[hi] = A_lo_mid;
                        if (A_hi < A_lo) { vec[lo + inc] = A_hi; }
                        else { vec[lo + inc] = A_lo; vec[lo] = A_hi; }
                    }
                    else
                    { vec[lo + inc] = A_lo_mid; }

                    // hi holds a key <= pivot and stops the left scan.
                    ulong* pv_left = vec + lo + inc, pv_right = vec + hi;
                    ulong pivotVal = *pv_left;
                    while (true)
                    {
                        pv_left += inc;
                        // The left scan passes over keys greater than the pivot.
                        if (*pv_left <= pivotVal)
                        {
                            do { pv_right -= inc; }
                            while (*pv_right < pivotVal); // the stopper for >= is the pivot at lo+inc

                            // Once crossed, keys >= pivot lie below pv_left and keys <= pivot lie
                            // above pv_right.
                            if (pv_right < pv_left)
                                break;

                            swap = *pv_left;
                            *pv_left = *pv_right;
                            *pv_right = swap;
                        }
                    }
                    // move pivot 
                    vec[lo + inc] = *pv_right; *pv_right = pivotVal;

                    // The parts left to sort are lo..re-inc and le..hi, which do not overlap.
                    int le = (int)(pv_left - vec), re = (int)(pv_right - vec);
                    if ((hi - le + inc) < (re - lo))
                    {
                        // Hands off the right part while fewer than 100 workers are counted and
                        // the kept left part exceeds the threshold.
                        if (s_threadCount < 100 && (re - lo) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = le; item.hi = hi;
                            if (callBack1 == null)
                                callBack1 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the right part in descending order.
                                    ILQuickSort.QuickSortDesc_ITMT_noNaN(vec, data.lo, data.hi, inc);
                                    // Decrements once that range is completely sorted.
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack1, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the right part, with lo on top.
                            s_quickSortStackMT[++s_quickSortStackPos] = hi;
                            s_quickSortStackMT[++s_quickSortStackPos] = le;
                        }
                        // Continues with the left part, below the pivot.
                        hi = re - inc;
                    }
                    else
                    {
                        // This is the mirror case: the left part is handed off.
                        if (s_threadCount < 100 && (hi - le + inc) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = lo; item.hi = re - inc;
                            if (callBack2 == null)
                                callBack2 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the left part.
                                    ILQuickSort.QuickSortDesc_ITMT_noNaN(vec, data.lo, data.hi, inc);
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack2, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the left part.
                            s_quickSortStackMT[++s_quickSortStackPos] = re - inc;
                            s_quickSortStackMT[++s_quickSortStackPos] = lo;
                        }
                        // Continues with the right part.
                        lo = le;
                    }
                }
            }
        }

        /// <summary>
        /// Ascending sort of a strided ulong range that moves the entries of vecIdx along with their
        /// values, as the double version does. The indices stay double.
        /// </summary>
        static unsafe void QuickSortAscIDX_ITMT_noNaN(ulong* vec, double* vecIdx, int lo, int hi, int inc)
        {
            WaitCallback callBack1 = null;
            WaitCallback callBack2 = null;
            // Resets the thread-static stack, as in every worker.
            s_quickSortStackPos = -1;
            while (true)
            {
                // The insertion path also absorbs empty parts, where hi < lo.
                if ((hi - lo) < Settings.s_minimumQuicksortLength * inc)
                {
                    // insertion sort for smaller arrays. Expected to perform faster 
                    // than continue recursive process
                    for (int i = lo + inc; i <= hi; i += inc)
                    {
                        // The key and its index are both held aside before shifting.
                        var v = vec[i]; var vi = vecIdx[i];
                        int j;
                        for (j = i - inc; j >= lo; j -= inc)
                        {
                            ulong JMinus1 = vec[j];
                            // Unsigned comparison: keys greater than v shift right with their
                            // indices.
                            if (JMinus1 <= v)
                                break;
                            vec[j + inc] = JMinus1; vecIdx[j + inc] = vecIdx[j];
                        }
                        vec[j + inc] = v; vecIdx[j + inc] = vi;
                    }
                    if (s_quickSortStackPos < 0)
                        return;
                    // Pops lo first and hi second.
                    lo = s_quickSortStackMT[s_quickSortStackPos--];
                    hi = s_quickSortStackMT[s_quickSortStackPos--];
                }
                else
                {
                    int lo_mid = lo + ((hi - lo) / inc / 2 * inc);
                    ulong swap; double swapIdx;
                    ulong A_lo = vec[lo]; ulong A_lo_mid = vec[lo_mid]; ulong A_hi = vec[hi];
                    // The index samples are read before the middle slot is overwritten.
                    double A_Idx_lo = vecIdx[lo]; double A_Idx_lo_mid = vecIdx[lo_mid]; double A_Idx_hi = vecIdx[hi];
                    vec[lo_mid] = vec[lo + inc]; vecIdx[lo_mid] = vecIdx[lo + inc];
                    // The smallest sample goes to lo and the largest to hi, and each key carries
                    // its own index.
                    if (A_lo > A_lo_mid)
                    {
                        if (A_lo > A_hi)
                        {
                            if (A_hi > A_lo_mid)
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_lo_mid;
                                vec[lo + inc] = A_hi;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_lo_mid;
                                vecIdx[lo + inc] = A_Idx_hi;
                            }
                            else
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_hi;
                                vec[lo + inc] = A_lo_mid;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_hi;
                                vecIdx[lo + inc] = A_Idx_lo_mid;
                            }
                        }
                        else
                        {
                            vec[lo] = A_lo_mid;
                            vec[lo + inc] = A_lo;
                            vecIdx[lo] = A_Idx_lo_mid;
                            vecIdx[lo + inc] = A_Idx_lo;
                        }
                    }
                    else if (A_lo_mid > A_hi)
                    {
                        // A_lo_mid is the largest sample and goes to hi with its index.
                        vec[hi] = A_lo_mid;
                        vecIdx[hi] = A_Idx_lo_mid;
                        if (A_hi > A_lo)
                        {
                            vec[lo + inc] = A_hi; vecIdx[lo + inc] = A_Idx_hi;
                        }
                        else
                        {
                            vec[lo + inc] = A_lo; vec[lo] = A_hi;
                            vecIdx[lo + inc] = A_Idx_lo; vecIdx[lo] = A_Idx_hi;
                        }
                    }
                    else
                    {
                        // The middle sample is the median.
                        vec[lo + inc] = A_lo_mid; vecIdx[lo + inc] = A_Idx_lo_mid;
                    }

                    // hi holds a key >= pivot and stops the left scan, and the pivot at lo + inc
                    // stops the right scan.
                    ulong* pv_left = vec + lo + inc, pv_right = vec + hi;
                    double* pv_leftIdx = vecIdx + lo + inc, pv_rightIdx = vecIdx + hi;
                    ulong pivotVal = *pv_left;
                    // Saves the pivot's index so that it can be written next to the pivot at re.
                    double pivotIdx = *pv_leftIdx;

                    while (true)
                    {
                        pv_left += inc; pv_leftIdx += inc;
                        // The left scan passes over keys below the pivot.
                        if (*pv_left >= pivotVal)
                        {
                            do { pv_right -= inc; pv_rightIdx -= inc; }
                            while (*pv_right > pivotVal);

                            // The pointers have crossed, so the partition is complete.
                            if (pv_right < pv_left)
                                break;

                            swap = *pv_left;
                            *pv_left = *pv_right;
                            *pv_right = swap;

                            // The index swap mirrors the key swap.
                            swapIdx = *pv_leftIdx;
                            *pv_leftIdx = *pv_rightIdx;
                            *pv_rightIdx = swapIdx;
                        }
                    }
                    // move pivot 
                    vec[lo + inc] = *pv_right; *pv_right = pivotVal;
                    // The pivot's index lands at re next to the pivot.
                    vecIdx[lo + inc] = *pv_rightIdx; *pv_rightIdx = pivotIdx;

                    // lo..re-inc and le..hi remain to be sorted, in both arrays.
                    int le = (int)(pv_left - vec), re = (int)(pv_right - vec);
                    if ((hi - le + inc) < (re - lo))
                    {
                        // Hands off the right part under the worker cap and the element threshold.
                        if (s_threadCount < 100 && (re - lo) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = le; item.hi = hi;
                            if (callBack1 == null)
                                callBack1 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the right part of keys and indices.
                                    ILQuickSort.QuickSortAscIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    // Decrements once that range is completely sorted.
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack1, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the right part.
                            s_quickSortStackMT[++s_quickSortStackPos] = hi;
                            s_quickSortStackMT[++s_quickSortStackPos] = le;
                        }
                        // Continues with the left part.
                        hi = re - inc;
                    }
                    else
                    {
                        // This is the mirror case with the left part handed off.
                        if (s_threadCount < 100 && (hi - le + inc) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = lo; item.hi = re - inc;
                            if (callBack2 == null)
                                callBack2 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the left part of both arrays.
                                    ILQuickSort.QuickSortAscIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack2, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the left part.
                            s_quickSortStackMT[++s_quickSortStackPos] = re - inc;
                            s_quickSortStackMT[++s_quickSortStackPos] = lo;
                        }
                        // Continues with the right part.
                        lo = le;
                    }
                }
            }
        }

        /// <summary>
        /// Descending counterpart of the ulong QuickSortAscIDX_ITMT_noNaN.
        /// </summary>
        static unsafe void QuickSortDescIDX_ITMT_noNaN(ulong* vec, double* vecIdx, int lo, int hi, int inc)
        {
            WaitCallback callBack1 = null;
            WaitCallback callBack2 = null;
            // Resets the thread-static stack, as in every worker.
            s_quickSortStackPos = -1;
            while (true)
            {
                // The insertion path also absorbs empty parts, where hi < lo.
                if ((hi - lo) < Settings.s_minimumQuicksortLength * inc)
                {
                    // insertion sort for smaller arrays. Expected to perform faster 
                    // than continue recursive process
                    for (int i = lo + inc; i <= hi; i += inc)
                    {
                        // The key and its index are held aside before shifting.
                        var v = vec[i]; var vi = vecIdx[i];
                        int j;
                        for (j = i - inc; j >= lo; j -= inc)
                        {
                            ulong JMinus1 = vec[j];
                            // Keys smaller than v shift right with their indices, and the scan
                            // stops at the first key >= v.
                            if (JMinus1 >= v)
                                break;
                            vec[j + inc] = JMinus1; vecIdx[j + inc] = vecIdx[j];
                        }
                        vec[j + inc] = v; vecIdx[j + inc] = vi;
                    }
                    if (s_quickSortStackPos < 0)
                        return;
                    // Pops lo first and hi second.
                    lo = s_quickSortStackMT[s_quickSortStackPos--];
                    hi = s_quickSortStackMT[s_quickSortStackPos--];
                }
                else
                {
                    int lo_mid = lo + ((hi - lo) / inc / 2 * inc);
                    ulong swap; double swapIdx;
                    ulong A_lo = vec[lo]; ulong A_lo_mid = vec[lo_mid]; ulong A_hi = vec[hi];
                    // The index samples are read before the middle slot is overwritten.
                    double A_Idx_lo = vecIdx[lo]; double A_Idx_lo_mid = vecIdx[lo_mid]; double A_Idx_hi = vecIdx[hi];
                    vec[lo_mid] = vec[lo + inc]; vecIdx[lo_mid] = vecIdx[lo + inc];
                    // The largest sample goes to lo and the smallest to hi, each with its own
                    // index.
                    if (A_lo < A_lo_mid)
                    {
                        if (A_lo < A_hi)
                        {
                            if (A_hi < A_lo_mid)
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_lo_mid;
                                vec[lo + inc] = A_hi;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_lo_mid;
                                vecIdx[lo + inc] = A_Idx_hi;
                            }
                            else
                            {
                                vec[hi] = A_lo;
                                vec[lo] = A_hi;
                                vec[lo + inc] = A_lo_mid;
                                vecIdx[hi] = A_Idx_lo;
                                vecIdx[lo] = A_Idx_hi;
                                vecIdx[lo + inc] = A_Idx_lo_mid;
                            }
                        }
                        else
                        {
                            vec[lo] = A_lo_mid;
                            vec[lo + inc] = A_lo;
                            vecIdx[lo] = A_Idx_lo_mid;
                            vecIdx[lo + inc] = A_Idx_lo;
                        }
                    }
                    else if (A_lo_mid < A_hi)
                    {
                        // A_lo_mid is the smallest sample and goes to hi with its index.
                        vec[hi] = A_lo_mid;
                        vecIdx[hi] = A_Idx_lo_mid;
                        if (A_hi < A_lo)
                        {
                            vec[lo + inc] = A_hi; vecIdx[lo + inc] = A_Idx_hi;
                        }
                        else
                        {
                            vec[lo + inc] = A_lo; vec[lo] = A_hi;
                            vecIdx[lo + inc] = A_Idx_lo; vecIdx[lo] = A_Idx_hi;
                        }
                    }
                    else
                    {
                        // The middle sample is the median.
                        vec[lo + inc] = A_lo_mid; vecIdx[lo + inc] = A_Idx_lo_mid;
                    }

                    // hi holds a key <= pivot and stops the left scan.
                    ulong* pv_left = vec + lo + inc, pv_right = vec + hi;
                    double* pv_leftIdx = vecIdx + lo + inc, pv_rightIdx = vecIdx + hi;
                    ulong pivotVal = *pv_left;
                    // Saves the pivot's index for its final slot.
                    double pivotIdx = *pv_leftIdx;

                    while (true)
                    {
                        pv_left += inc; pv_leftIdx += inc;
                        // The left scan passes over keys greater than the pivot.
                        if (*pv_left <= pivotVal)
                        {
                            do { pv_right -= inc; pv_rightIdx -= inc; }
                            while (*pv_right < pivotVal); // the stopper for >= is the pivot at lo+inc

                            // The pointers have crossed, so the partition is complete.
                            if (pv_right < pv_left)
                                break;

                            swap = *pv_left;
                            *pv_left = *pv_right;
                            *pv_right = swap;

                            // The index swap mirrors the key swap.
                            swapIdx = *pv_leftIdx;
                            *pv_leftIdx = *pv_rightIdx;
                            *pv_rightIdx = swapIdx;
                        }
                    }
                    // move pivot 
                    vec[lo + inc] = *pv_right; *pv_right = pivotVal;
                    // The pivot and its index end at re.
                    vecIdx[lo + inc] = *pv_rightIdx; *pv_rightIdx = pivotIdx;

                    // lo..re-inc and le..hi remain to be sorted, and they do not overlap.
                    int le = (int)(pv_left - vec), re = (int)(pv_right - vec);
                    if ((hi - le + inc) < (re - lo))
                    {
                        // Hands off the right part under the worker cap and the element threshold.
                        if (s_threadCount < 100 && (re - lo) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = le; item.hi = hi;
                            if (callBack1 == null)
                                callBack1 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the right part of both arrays.
                                    ILQuickSort.QuickSortDescIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    // Decrements once that range is completely sorted.
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack1, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the right part.
                            s_quickSortStackMT[++s_quickSortStackPos] = hi;
                            s_quickSortStackMT[++s_quickSortStackPos] = le;
                        }
                        // Continues with the left part.
                        hi = re - inc;
                    }
                    else
                    {
                        // This is the mirror case with the left part handed off.
                        if (s_threadCount < 100 && (hi - le + inc) / inc > Settings.s_minParallelElement2Count)
                        {
                            // parallelism...
                            Interlocked.Increment(ref s_threadCount);
                            ILQuickSortQueueItemData item;
                            item.lo = lo; item.hi = re - inc;
                            if (callBack2 == null)
                                callBack2 = o =>
                                {
                                    ILQuickSortQueueItemData data = (ILQuickSortQueueItemData)o;
                                    // The pool thread sorts the left part.
                                    ILQuickSort.QuickSortDescIDX_ITMT_noNaN(vec, vecIdx, data.lo, data.hi, inc);
                                    Interlocked.Decrement(ref s_threadCount);
                                };
                            ThreadPool.QueueUserWorkItem(callBack2, item);
                        }
                        else
                        {
                            if (s_quickSortStackMT == null)
                                s_quickSortStackMT = new int[100];
                            // Pushes the left part.
                            s_quickSortStackMT[++s_quickSortStackPos] = re - inc;
                            s_quickSortStackMT[++s_quickSortStackPos] = lo;
                        }
                        // Continues with the right part.
                        lo = le;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts vecP[lo], vecP[lo+inc], ... vecP[hi] in ascending order. hi is the inclusive last
        /// offset, so a whole array with inc 1 takes hi = Length - 1. The call returns only after
        /// every range handed to the pool has finished.
        /// </summary>
        public static unsafe void QuickSortAscMT(ulong[] vecP, int lo, int hi, int inc)
        {
            // Checks the length of the whole array rather than the lo..hi range; arrays of length
            // 0 or 1 return without reading the bounds.
            if (vecP.Length < 2) //already sorted
                return;
            // The wait stays inside the fixed block, so the array stays pinned while pool threads
            // still write through the pointer.
            fixed (ulong* vec = vecP)
            {
                // Counts the calling thread as the one running worker before any range can be
                // queued.
                s_threadCount = 1;
                // Sorts this thread's share; other ranges may still be running on pool threads
                // when this returns.
                QuickSortAsc_ITMT_noNaN(vec, lo, hi, inc);
                // The caller's own share is done, so it leaves the count.
                Interlocked.Decrement(ref s_threadCount);
                // Every queued range was counted by a thread that was still counted itself, so the
                // count reaches zero only after all queued ranges have finished.
                SpinWait.SpinUntil(() => s_threadCount <= 0);
            }
        }

        /// <summary>
        /// Descending counterpart of QuickSortAscMT for ulong arrays, with the same bounds and the
        /// same wait.
        /// </summary>
        public static unsafe void QuickSortDescMT(ulong[] vecP, int lo, int hi, int inc)
        {
            if (vecP.Length < 2) //already sorted
                return;
            // Pins the array for the whole sort, including the wait below.
            fixed (ulong* vec = vecP)
            {
                // The caller is counted as the one running worker.
                s_threadCount = 1;
                QuickSortDesc_ITMT_noNaN(vec, lo, hi, inc);
                Interlocked.Decrement(ref s_threadCount);
                // Returns only after every queued range has finished.
                SpinWait.SpinUntil(() => s_threadCount <= 0);
            }
        }

        /// <summary>
        /// Ascending sort of ulong keys that moves each entry of idxP along with its key; both
        /// arrays are addressed at the same offsets lo..hi with stride inc.
        /// </summary>
        public static unsafe void QuickSortAscIDXMT(ulong[] vecP, double[] idxP, int lo, int hi, int inc)
        {
            if (vecP.Length < 2) //already sorted
                return;
            // make sure the pool is large enough to store the 
            // quicksort stack for safe (recursive) execution
            ILMemoryPool.Pool.New<int>(Settings.s_maxSafeQuicksortRecursionDepth * 2);
            // Both arrays stay pinned until the wait below ends, because pool threads write
            // through both pointers.
            fixed (double* vecIDX = idxP)
                fixed (ulong* vec = vecP)
                {
                    // The caller is counted as the one running worker.
                    s_threadCount = 1;
                    QuickSortAscIDX_ITMT_noNaN(vec, vecIDX, lo, hi, inc);
                    Interlocked.Decrement(ref s_threadCount);
                    // Waits for every range that was handed to the pool.
                    SpinWait.SpinUntil(() => s_threadCount <= 0);
                }
        }

        /// <summary>
        /// Descending sort of ulong keys carrying idxP along, with the same offset and stride rules
        /// as the ascending form.
        /// </summary>
        public static unsafe void QuickSortDescIDXMT(ulong[] vecP, double[] idxP, int lo, int hi, int inc)
        {
            if (vecP.Length < 2) //already sorted
                return;
            // make sure the pool is large enough to store the 
            // quicksort stack for safe (recursive) execution
            ILMemoryPool.Pool.New<int>(Settings.s_maxSafeQuicksortRecursionDepth * 2);
            fixed (double* vecIDX = idxP)
                fixed (ulong* vec = vecP)
                {
                    // Here the caller joins the count through an atomic increment instead of
                    // setting it to one, so the wait below ends when this sort's ranges are done
                    // only if the count was zero on entry.
                    Interlocked.Increment(ref s_threadCount);
                    QuickSortDescIDX_ITMT_noNaN(vec, vecIDX, lo, hi, inc);
                    Interlocked.Decrement(ref s_threadCount);
                    // Waits until every worker, the caller included, has left the count.
                    SpinWait.SpinUntil(() => s_threadCount <= 0);
                }
        }

        /// <summary>
        /// Descending sort of a double array, with the waiting rule of QuickSortAscMT. The values
        /// must hold no NaN.
        /// </summary>
        public static unsafe void QuickSortDescMT(double[] vecP, int lo, int hi, int inc)
        {
            // Arrays shorter than two elements return at once.
            if (vecP.Length < 2) //already sorted
                return;
            // Pins the array for the sort and the wait that follows.
            fixed (double* vec = vecP)
            {
                // The caller is counted as the one running worker.
                s_threadCount = 1;
                QuickSortDesc_ITMT_noNaN(vec, lo, hi, inc);
                Interlocked.Decrement(ref s_threadCount);
                // Waits for every queued range to finish.
                SpinWait.SpinUntil(() => s_threadCount <= 0);
            }
        }

        /// <summary>
        /// Double counterpart of the ulong QuickSortAscIDXMT. The values must hold no NaN.
        /// </summary>
        public static unsafe void QuickSortAscIDXMT(double[] vecP, double[] idxP, int lo, int hi, int inc)
        {
            if (vecP.Length < 2) //already sorted
                return;
            // make sure the pool is large enough to store the 
            // quicksort stack for safe (recursive) execution
            ILMemoryPool.Pool.New<int>(Settings.s_maxSafeQuicksortRecursionDepth * 2);
            // Both arrays stay pinned until every pool worker has finished.
            fixed (double* vecIDX = idxP)
                fixed (double* vec = vecP)
                {
                    // The caller is counted as the one running worker.
                    s_threadCount = 1;
                    QuickSortAscIDX_ITMT_noNaN(vec, vecIDX, lo, hi, inc);
                    Interlocked.Decrement(ref s_threadCount);
                    // Waits for every queued range.
                    SpinWait.SpinUntil(() => s_threadCount <= 0);
                }
        }

        /// <summary>
        /// Double counterpart of the ulong QuickSortDescIDXMT. The values must hold no NaN.
        /// </summary>
        public static unsafe void QuickSortDescIDXMT(double[] vecP, double[] idxP, int lo, int hi, int inc)
        {
            // Arrays shorter than two elements return at once.
            if (vecP.Length < 2) //already sorted
                return;
            // make sure the pool is large enough to store the 
            // quicksort stack for safe (recursive) execution
            ILMemoryPool.Pool.New<int>(Settings.s_maxSafeQuicksortRecursionDepth * 2);
            // Pins both arrays for the sort and the wait.
            fixed (double* vecIDX = idxP)
                fixed (double* vec = vecP)
                {
                    // The caller joins the count through an atomic increment, which leaves any
                    // earlier value in place.
                    Interlocked.Increment(ref s_threadCount);
                    QuickSortDescIDX_ITMT_noNaN(vec, vecIDX, lo, hi, inc);
                    Interlocked.Decrement(ref s_threadCount);
                    // Waits until every worker, the caller included, has left the count.
                    SpinWait.SpinUntil(() => s_threadCount <= 0);
                }
        }

    }
}
