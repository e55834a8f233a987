/*
 * Extension helpers for IDictionary: a lookup with a fallback value, a lookup that creates and
 * stores a missing value, and a read-only view that substitutes a shared empty dictionary for
 * null.
 */
namespace SeltaNo.Shared
{
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

public static class DictionaryExtensions
{
    #region Public Methods and Operators

    [DebuggerHidden]
    public static TValue GetValueOrDefault<TKey, TValue>(
        this IDictionary<TKey, TValue> source, TKey key, TValue defaultValue = default(TValue))
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        TValue value;

        // A missing key returns defaultValue, which is default(TValue) when omitted, so a stored
        // value equal to that default cannot be told apart from absence.
        return !source.TryGetValue(key, out value) ? defaultValue : value;
    }

    [DebuggerHidden]
    public static TValue GetOrAdd<TKey, TValue>(
        this IDictionary<TKey, TValue> source, TKey key, Func<TKey, TValue> factory)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        if (factory == null)
        {
            throw new ArgumentNullException("factory");
        }

        TValue result;

        // The factory runs only on a miss, and its result is stored with Add, which throws if the
        // key has appeared in the meantime.
        if (!source.TryGetValue(key, out result))
        {
            result = factory(key);
            source.Add(key, result);
        }

        return result;
    }

    public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(
        this IDictionary<TKey, TValue> source)
    {
        // A non-null source is wrapped, not copied, so later changes to it show through the view;
        // null yields the cached empty instance from EmptySequence.
        return source != null ? new ReadOnlyDictionary<TKey, TValue>(source) : EmptySequence.Dictionary<TKey, TValue>();
    }

    /// <summary>
    /// Adds every key with the same value; a key already present throws, as Dictionary.Add does.
    /// </summary>
    public static void AddRangeOfKeysWithSameValue<TKey, TValue>(
        this IDictionary<TKey, TValue> source, IEnumerable<TKey> keys, TValue value)
    {
        foreach (var key in keys)
        {
            source.Add(key, value);
        }
    }

    /// <summary>
    /// True when any of the keys is present.
    /// </summary>
    public static bool ContainsKeyRange<TKey, TValue>(this IDictionary<TKey, TValue> source, IEnumerable<TKey> keys)
    {
        foreach (var key in keys)
        {
            if (source.ContainsKey(key)) return true;
        }

        return false;
    }

    #endregion
}
}
