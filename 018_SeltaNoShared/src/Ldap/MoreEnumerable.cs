/*
 * Splits a sequence into consecutive arrays of a fixed size, with a shorter final batch for any
 * remainder. The public Batch method checks its arguments immediately. BatchImpl is an iterator,
 * so the source is only enumerated as the batches are consumed.
 */
using System;
using System.Collections.Generic;

namespace SeltaNo.Shared.Ldap
{
    public static class MoreEnumerable
    {

            public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int size)
            {
                return source.Batch(size, x => x);
            }

            public static IEnumerable<TResult> Batch<TSource, TResult>(this IEnumerable<TSource> source, int size, Func<IEnumerable<TSource>, TResult> resultSelector)
            {
                if (source == null)
                {
                    throw new ArgumentNullException("source");
                }
                if (size <= 0)
                {
                    throw new ArgumentOutOfRangeException("size");
                }
                if (resultSelector == null)
                {
                    throw new ArgumentNullException("resultSelector");
                }
                return BatchImpl(source, size, resultSelector);
            }

            private static IEnumerable<TResult> BatchImpl<TSource, TResult>(IEnumerable<TSource> source, int size, Func<IEnumerable<TSource>, TResult> resultSelector)
            {
                // A new array is made for each batch because the yielded array goes to
                // resultSelector, and with the identity selector to the caller. Reusing one array
                // would overwrite batches already returned.
                TSource[] bucket = null;
                int count = 0;

                foreach (TSource item in source)
                {
                    if (bucket == null)
                    {
                        bucket = new TSource[size];
                    }

                    // Example: 7 items with size 3 yield [1,2,3], then [4,5,6], then the remainder
                    // [7].
                    bucket[count++] = item;
                    if (count != size)
                    {
                        continue;
                    }

                    yield return resultSelector(bucket);

                    // Resetting here means a source whose length is an exact multiple of size
                    // leaves bucket null, so no empty trailing batch is produced. An empty source
                    // yields nothing at all.
                    bucket = null;
                    count = 0;
                }

                // Return the last bucket with all remaining elements
                if (bucket != null && count > 0)
                {
                    // Shrinks the array to the filled count, for example from length 3 to 1 for
                    // the remainder [7].
                    Array.Resize(ref bucket, count);
                    yield return resultSelector(bucket);
                }
            }
        }

   
}
