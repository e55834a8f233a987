namespace SeltaNo.Shared
{
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// Hands out one lock object per name, so callers that use the same name serialise while different
/// names do not block each other.
/// </summary>
public sealed class NamedLocker
{
    #region Properties

    private ConcurrentDictionary<string, object> Locks { get; }

    #endregion

    #region Constructors and Destructors

    /// <param name="caseSensitive">Specify true if names must be treated case sensetive; otherwise, false</param>
    public NamedLocker(bool caseSensitive = true)
    {
        // Case-insensitive mode uses ordinal comparison, so "Job" and "JOB" share one lock
        // regardless of culture.
        this.Locks = caseSensitive
                         ? new ConcurrentDictionary<string, object>()
                         : new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region Public Methods and Operators

    public object GetLock(string name)
    {
        if (name == null)
        {
            throw new ArgumentNullException("name");
        }

        // Concurrent first calls for the same name all receive the single object that was stored.
        return this.Locks.GetOrAdd(name, s => new object());
    }

    public TResult RunWithLock<TResult>(string name, Func<TResult> action)
    {
        if (action == null)
        {
            throw new ArgumentNullException("action");
        }

        // A null name is rejected by GetLock, so only the action needs checking here.
        lock (this.GetLock(name))
        {
            return action();
        }
    }

    public void RunWithLock(string name, Action action)
    {
        if (action == null)
        {
            throw new ArgumentNullException("action");
        }

        lock (this.GetLock(name))
        {
            action();
        }
    }

    /// <summary>
    ///     Acquires a lock with the specified name, runs the specified action and removes the lock after.
    /// </summary>
    public void LockRunAndFreeLock(string name, Action action)
    {
        if (name == null)
        {
            throw new ArgumentNullException("name");
        }

        if (action == null)
        {
            throw new ArgumentNullException("action");
        }

        while (true)
        {
            object lockObj = this.GetLock(name);
            lock (lockObj)
            {
                object current;
                if (!this.Locks.TryGetValue(name, out current) || !ReferenceEquals(current, lockObj))
                {
                    // The entry was replaced or removed while waiting; take the current one.
                    continue;
                }

                try
                {
                    action();
                }
                finally
                {
                    // The lock entry is removed even when the action throws, but only while it is still
                    // the object held here, so waiting threads move on to the current entry.
                    ((ICollection<KeyValuePair<string, object>>)this.Locks).Remove(new KeyValuePair<string, object>(name, lockObj));
                }

                return;
            }
        }
    }

    public void RemoveLock(string name)
    {
        object lockObj;
        // A missing name is ignored. TryRemove throws on a null name.
        this.Locks.TryRemove(name, out lockObj);
    }

    public void Clear()
    {
        // Any thread already holding a lock keeps it, but later callers with the same name receive
        // new objects and are not excluded.
        this.Locks.Clear();
    }

    #endregion
}
}
