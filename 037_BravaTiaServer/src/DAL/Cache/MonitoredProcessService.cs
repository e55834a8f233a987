/*
 * Caches the monitored processes of one customer in a dictionary keyed by process name, loaded
 * from the database on first read and discarded whenever CachedEntityChanged fires. Every public
 * read goes through EnterReadLockLoaded, which triggers the load and then holds the read lock for
 * the lookup. The change event is static, so one notification clears every live instance, each
 * reloading on its next read. Dispose detaches the instance from that event and releases its lock.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BravaTia.Server.DAL.Cache
{
	public sealed class MonitoredProcessService : IDisposable
	{
		private ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim();

		public MonitoredProcessService(string customerName, ISessionProducer sessionProducer, ILog logger = null)
		{
			if (sessionProducer == null)
				throw new ArgumentNullException(nameof(sessionProducer));

			CustomerName = customerName;
			SessionProducer = sessionProducer;
			Logger = logger;

			OnCachedEntityChanged += MonitoredProcessService_OnCachedEntityChanged;
		}

		private string CustomerName { get; }
		private ISessionProducer SessionProducer { get; }
		private ILog Logger { get; }

		/// <summary>
		/// Null means not yet loaded or invalidated; it is set only under the write lock.
		/// </summary>
		private IDictionary<string, MonitoredProcess> Processes { get; set; }

		public MonitoredProcess GetByName(string processName)
		{
			if (processName == null)
				throw new ArgumentNullException(nameof(processName));

			EnterReadLockLoaded();
			try
			{
				return GetByNameInternal(processName);
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}

		private MonitoredProcess GetByNameInternal(string processName)
		{
			return Processes.TryGetValue(processName, out var res) ? res : null;
		}

		private IList<MonitoredProcess> GetByFeatureVendorInternal(string featureName, string vendor)
		{
			// Vendor must match exactly and at least one feature must carry the given name.
			return Processes.Values
						.Where(p => p.Vendor == vendor && !p.ProcFeatures.IsNullOrEmpty() && p.ProcFeatures.Any(f => f.FeatureName == featureName))
						.ToList();
		}

		public ICollection<MonitoredProcess> GetByNames(params string[] procNames)
		{
			if (procNames.Length == 0)
				return Array.Empty<MonitoredProcess>();
			EnterReadLockLoaded();
			try
			{
				return procNames
					.Select(GetByNameInternal)
					.Where(process => process != null)
					.ToList();
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}

		public IList<MonitoredProcess> GetByFeatureVendor(string featureName, string vendor)
		{
			if (featureName == null)
				throw new ArgumentNullException(nameof(featureName));
			if (vendor == null)
				throw new ArgumentNullException(nameof(vendor));

			EnterReadLockLoaded();
			try
			{
				return GetByFeatureVendorInternal(featureName, vendor);
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}

		public ICollection<MonitoredProcess> GetAll()
		{
			EnterReadLockLoaded();
			try
			{
				return Processes.Values;
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}

		private void EnterReadLockLoaded()
		{
			// Loops because ClearCache can null Processes between the load and taking the read
			// lock; the check made while holding the read lock ensures the caller sees a loaded
			// dictionary.
			while (true)
			{
				CheckProcessesState();
				Lock.EnterReadLock();
				if (Processes != null)
					return;
				Lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Static, so one CachedEntityChanged call reaches every subscribed instance whatever its
		/// customer.
		/// </summary>
		private static event EventHandler OnCachedEntityChanged;

		internal static void CachedEntityChanged(object entity)
		{
			OnCachedEntityChanged?.Invoke(null, EventArgs.Empty);
		}

		private void MonitoredProcessService_OnCachedEntityChanged(object sender, EventArgs e)
		{
			ClearCache();
		}

		private void ClearCache()
		{
			Lock.EnterWriteLock();
			try
			{
				Processes = null;
			}
			finally
			{
				Lock.ExitWriteLock();
			}
		}

		private void CheckProcessesState()
		{
			// Unlocked fast path; the check is repeated under the write lock so only one thread
			// performs the load.
			if (Processes != null)
				return;

			Lock.EnterWriteLock();
			try
			{
				if (Processes != null)
					return;

				// Read-only (no flush): NULL number columns load as 0, and flushing that change would raise
				// CachedEntityChanged -> ClearCache inside this write lock (LockRecursionException).
				using (var session = SessionProducer.OpenSession(CustomerName, true, 120, null))
				{
					MonitoredProcessRepository repository = new MonitoredProcessRepository(CustomerName, session);
					var processes = repository.GetAll(true, true, true);
					Processes = CreateDictionary(processes);
				}
			}
			finally
			{
				Lock.ExitWriteLock();
			}
		}

		private IDictionary<string, MonitoredProcess> CreateDictionary(IEnumerable<MonitoredProcess> processes)
		{
			if (processes == null)
				throw new ArgumentNullException(nameof(processes));

			// ToDictionary throws on names that collide under this comparer, so with the
			// ignore-case comparer "Calc" and "calc" cannot both load.
			var comparer = SessionProducer.IsCaseSensitive() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
			return processes.ToDictionary(item => item.ProcName, comparer);
		}

		public void Dispose()
		{
			// The static event otherwise keeps this instance reachable and keeps clearing it on
			// every change.
			OnCachedEntityChanged -= MonitoredProcessService_OnCachedEntityChanged;
			Lock.Dispose();
		}
	}
}
