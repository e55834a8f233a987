/*
 * Hands out shared empty read-only collections so callers avoid allocating a new empty one each
 * time.
 */
namespace SeltaNo.Shared
{
using System.Collections.Generic;
using System.Collections.ObjectModel;

public static class EmptySequence
{
    #region Public Methods and Operators

    public static ReadOnlyDictionary<TKey, TValue> Dictionary<TKey, TValue>()
    {
        return EmptyDictionary<TKey, TValue>.Instance;
    }

    public static IReadOnlyList<TValue> List<TValue>()
    {
        return EmptyList<TValue>.Instance;
    }

    public static TValue[] Array<TValue>()
    {
        return EmptyArray<TValue>.Instance;
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Each closed generic type has its own static field, so one empty instance exists per
    /// combination of type arguments and is built on first use; every call returns that same
    /// object.
    /// </summary>
    private static class EmptyDictionary<TKey, TValue>
    {
        #region Static Fields

        public static readonly ReadOnlyDictionary<TKey, TValue> Instance =
            new ReadOnlyDictionary<TKey, TValue>((IDictionary<TKey, TValue>)new Dictionary<TKey, TValue>());

        #endregion
    }

    private static class EmptyList<TValue>
    {
        #region Static Fields

        public static readonly IReadOnlyList<TValue> Instance = new ReadOnlyCollection<TValue>(new List<TValue>());

        #endregion
    }

    #endregion

    private static class EmptyArray<TValue>
    {
        #region Static Fields

        /// <summary>
        /// A zero-length array cannot hold elements, so all callers can share it.
        /// </summary>
        public static readonly TValue[] Instance = new TValue[0];

        #endregion
    }
}
}
