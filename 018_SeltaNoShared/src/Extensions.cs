namespace SeltaNo.Shared
{
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

public static class Extensions
{
    #region Public Methods and Operators

    /// <summary>
    ///     Returns the input, or an empty sequence if the input is null.
    /// </summary>
    public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T> source)
    {
        return source ?? Enumerable.Empty<T>();
    }

    /// <summary>
    ///     Returns true if the predicted value is null or an empty list.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this ICollection<T> source)
    {
        return source == null || source.Count == 0;
    }

    /// <summary>
    ///     Returns true if the predicted value is null or an empty list.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this ConcurrentBag<T> source)
    {
        return source == null || source.IsEmpty;
    }

    /// <summary>
    ///     Returns true if the predicted value is null or an empty list.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
    {
        // Any() may start enumerating a lazy sequence. A source that can only be read once loses
        // its first item, and one with side effects runs them.
        return source == null || !source.Any();
    }

    /// <summary>
    ///     Returns true if the string is null or empty.
    /// </summary>
    public static bool IsNullOrEmpty(this string val)
    {
        return string.IsNullOrEmpty(val);
    }

    /// <summary>
    ///     Returns true if the string is null, empty or white space.
    /// </summary>
    public static bool IsNullOrWhiteSpace(this string val)
    {
        return string.IsNullOrWhiteSpace(val);
    }

    /// <summary>
    ///     Adds a range of items to a collection.
    /// </summary>
    public static void AddRange<TItem>(this IList<TItem> collection, IEnumerable<TItem> items)
    {
        if (collection == null)
        {
            throw new ArgumentNullException("collection");
        }

        if (items == null)
        {
            throw new ArgumentNullException("items");
        }

        foreach (var item in items)
        {
            // Items are added one at a time, so an exception partway through leaves the earlier
            // items in the collection.
            collection.Add(item);
        }
    }

    [DebuggerHidden]
    public static Func<TKey, TResult> Memoize<TKey, TResult>(
        this Func<TKey, TResult> factory, IEqualityComparer<TKey> comparer = null, int capacity = 0)
    {
        if (factory == null)
        {
            throw new ArgumentNullException("factory");
        }

        // A null comparer makes Dictionary use the default comparer. The cache is a plain
        // Dictionary that is never cleared, so the returned function must not be shared across
        // threads and grows with each new key.
        var cache = new Dictionary<TKey, TResult>(capacity, comparer);

        // Every distinct key is kept for the life of the returned delegate.
        return x => cache.GetOrAdd(x, factory);
    }

    [DebuggerHidden]
    public static Func<TKey, TResult> ConcurrentMemoize<TKey, TResult>(
        this Func<TKey, TResult> factory, IEqualityComparer<TKey> comparer = null, int capacity = 0)
    {
        if (factory == null)
        {
            throw new ArgumentNullException("factory");
        }

        // The capacity argument is not used here. ConcurrentDictionary has no constructor that
        // takes only a comparer and a capacity.
        var cache = comparer != null
                        ? new ConcurrentDictionary<TKey, TResult>(comparer)
                        : new ConcurrentDictionary<TKey, TResult>();

        // Under contention the factory may run more than once for the same key, but only one
        // result is stored and returned to all callers.
        return x => cache.GetOrAdd(x, factory);
    }

    public static bool IsOne(this char value)
    {
        return value == '1';
    }

    #endregion
}
}
