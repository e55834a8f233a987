/*
 * Keeps login sessions in memory in two dictionaries guarded by one ReaderWriterLockSlim: sessions
 * by session ID, and an index mapping a (user ID, sender IP, creation source) key to a session ID.
 * A key lookup goes through the index and then the ID dictionary, so an index entry whose ID is
 * gone yields null. GetOrAdd creates and registers a session only when none exists for the key.
 * Remove and RemoveSessions delete from both maps under the write lock.
 */
using System;
using NHibernate;
using BravaTia.Server.DAL.Repositories;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.Logic;
using SeltaNo.Shared;
using BravaTia.Shared.Enums;
using System.Threading;
using System.Diagnostics;

namespace BravaTia.Server.DAL.Cache
{
	public sealed class LoginSessionService : IDisposable
	{
		private ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim();
 
		private IDictionary<string, LoginSession> SessionById { get; } = new Dictionary<string, LoginSession>();
		/// <summary>
		/// Entries are written by GetOrAdd from its arguments, but removed with a key rebuilt from
		/// the session's own user ID, IP address and creation source.
		/// </summary>
		private IDictionary<UserSenderSourceKey, string> SessionByUserSenderIpSource { get; } = new Dictionary<UserSenderSourceKey, string>();

		public int Count
		{
			get
			{
				return SessionById.Count;
			}
		}

		public LoginSession GetById(string loginSessionID)
		{
			if (loginSessionID == null)
				throw new ArgumentNullException(nameof(loginSessionID));

			Lock.EnterReadLock();
			try
			{
				return SessionById.GetValueOrDefault(loginSessionID, null);
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}

		public ICollection<LoginSession> GetSessions()
		{
			// Returns a snapshot of the sessions taken under the read lock.
			Lock.EnterReadLock();
			try
			{
				return SessionById.Values.ToList();
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}

		public LoginSession GetOrNull(int userId, string senderIp, SessionCreationSource source)
		{
			var key = UserSenderSourceKey.Create(userId, senderIp, source);
			return GetOrNullInternal(key);
		}

		public LoginSession GetOrAdd(int userId, string senderIp, SessionCreationSource source, Func<LoginSession> create)
		{
			if (create == null)
				throw new ArgumentNullException(nameof(create));
			
			var key = UserSenderSourceKey.Create(userId, senderIp, source);
			// Fast path under a plain read lock, so existing sessions are returned without
			// serializing callers.
			var session = GetOrNullInternal(key);
			if (session != null)
				return session;

			// Only one thread holds the upgradeable lock at a time, so concurrent misses queue
			// here, and the repeated lookup finds a session stored by a thread that got here
			// first; create runs once per such race.
			Lock.EnterUpgradeableReadLock();
			try
			{
				if (SessionByUserSenderIpSource.TryGetValue(key, out var sessionId) && SessionById.ContainsKey(sessionId))
				{
					session = SessionById[sessionId];
				}
				else
				{
					// If create throws, nothing is stored and the finally blocks release both
					// locks.
					session = create();
					Lock.EnterWriteLock();
					try
					{
						SessionById[session.SessionID] = session;
						SessionByUserSenderIpSource[key] = session.SessionID;
					}
					finally
					{
						Lock.ExitWriteLock();
					}
				}
				return session;
			}
			finally
			{
				Lock.ExitUpgradeableReadLock();
			}
		}

		public bool Remove(string sessionId)
		{
			// The write lock is taken only when there is something to remove, so an unknown ID
			// returns false without blocking readers.
			Lock.EnterUpgradeableReadLock();
			try
			{
				if (SessionById.TryGetValue(sessionId, out var session))
				{
					Lock.EnterWriteLock();
					try
					{
						return RemoveInternal(session);
					}
					finally
					{
						Lock.ExitWriteLock();
					}
				}
				return false;
			}
			finally
			{
				Lock.ExitUpgradeableReadLock();
			}
		}

		public int RemoveSessions(DateTime olderThan, bool excludeGuest, ILog logger)
		{
			Lock.EnterUpgradeableReadLock();
			try
			{
				// ToList materializes the matches before the write lock so the loop below does not
				// modify the dictionary it enumerates. Example: with olderThan at 10:00, a session
				// last modified at 09:59 is removed and one at exactly 10:00 is kept; with
				// excludeGuest true, sessions whose user ID is -1 are kept too.
				var sessionsToRemove = SessionById.Values
					.Where(item => item.LastModifyDate < olderThan && (!excludeGuest || item.SessionUser.ID != -1))
					.ToList();
				if (sessionsToRemove.Count == 0)
					return 0;

				var cnt = 0;
				Lock.EnterWriteLock();
				try
				{
					foreach (var session in sessionsToRemove)
					{
						logger?.InfoFormat("Cleaning ACL Session for user: [{0}], IP: {1} session id: {2}. Session LastModifyDate: {3} [Cleaning all sessions older than: {4}]", session.SessionUser?.UserName, session.IPAddress, session.SessionID, session.LastModifyDate, olderThan);
						cnt += RemoveInternal(session) ? 1 : 0;
					}
					return cnt;
				}
				finally
				{
					Lock.ExitWriteLock();
				}
			}
			finally
			{
				Lock.ExitUpgradeableReadLock();
			}
		}

		private LoginSession GetOrNullInternal(UserSenderSourceKey userSenderSourceKey)
		{
			if (userSenderSourceKey == null)
				throw new ArgumentNullException(nameof(userSenderSourceKey));

			Lock.EnterReadLock();
			try
			{
				return SessionByUserSenderIpSource.TryGetValue(userSenderSourceKey, out var sessionId) && SessionById.TryGetValue(sessionId, out var session) ? session : null;
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}

		private bool RemoveInternal(LoginSession session)
		{
			if (session == null)
				throw new ArgumentNullException(nameof(session));

			// The index entry is found only if these values equal the ones passed to GetOrAdd.
			var key = UserSenderSourceKey.Create(session);
			SessionByUserSenderIpSource.Remove(key);
			return SessionById.Remove(session.SessionID);
		}

		public void Dispose()
		{
			Lock.Dispose();
		}

		[DebuggerDisplay("UserId: {UserId}, SenderIP: {SenderIP}, Source: {CreationSource}")]
		private sealed class UserSenderSourceKey : IEquatable<UserSenderSourceKey>
		{
			private UserSenderSourceKey(int? userId, string senderIP, SessionCreationSource creationSource)
			{
				UserId = userId;
				SenderIP = senderIP;
				CreationSource = creationSource;
			}

			public int? UserId { get; }
			public string SenderIP { get; }
			public SessionCreationSource CreationSource { get; }

			public static UserSenderSourceKey Create(LoginSession session)
			{
				if (session == null)
					throw new ArgumentNullException(nameof(session));
				return Create(session?.SessionUser.ID, session.IPAddress, session.CreationSource);
			}

			public static UserSenderSourceKey Create(int? userId, string senderIP, SessionCreationSource source)
			{
				return new UserSenderSourceKey(userId, senderIP, source);
			}

			public bool Equals(UserSenderSourceKey other)
			{
				if (other == null)
					return false;

				return other.UserId == UserId && other.SenderIP == SenderIP && other.CreationSource == CreationSource;
			}

			public override bool Equals(object other)
			{
				return Equals(other as UserSenderSourceKey);
			}

			public override int GetHashCode()
			{
				// A null user ID hashes like 0 and a null IP like an empty string; Equals still
				// compares the raw values.
				return (UserId ?? 0).GetHashCode() ^ (SenderIP ?? string.Empty).GetHashCode() ^ CreationSource.GetHashCode();
			}
		}
	}
}
