/*
 * Hooks NHibernate's update, delete and insert events to evict or flag cached data for one
 * customer. On update or delete, a User has its user header evicted, and a Computer has the entry
 * keyed by its hostname evicted. Monitored-process and agent entities are passed to
 * MonitoredProcessService on update, delete and insert. The pre-event handlers return false, so
 * NHibernate carries on with the operation; the listener never alters or vetoes the entity. The
 * async handlers run the same synchronous work and hand back completed tasks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NHibernate.Event;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using SeltaNo.Shared;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Cache
{
    public class CachedDataChangedEventListener : IPreUpdateEventListener, IPreDeleteEventListener, IPostInsertEventListener
    {
        /// <summary>
        /// Static, so every listener instance shares one factory. The header cache it builds wraps
        /// the customer's MemoryCache, the same one the Computer branch removes from directly.
        /// </summary>
        private static Func<string, UserHeaderCache> UserHeaderCache { get; } = Extensions.ConcurrentMemoize((string customerName) =>
            new UserHeaderCache(CustomerMapper.Map[customerName].Cache, null, null));

        public CachedDataChangedEventListener(string customerName)
        {
            CustomerName = customerName ?? throw new ArgumentNullException(nameof(customerName));
        }

        private string CustomerName { get; }

        public bool OnPreUpdate(PreUpdateEvent @event)
        {
            OnPreUpdateEvent(@event);
            // Returning false tells NHibernate not to veto the update, and eviction happens before
            // the row is written.
            return false;
        }

        public bool OnPreDelete(PreDeleteEvent @event)
        {
            // Deletes reuse the update path, so a deleted entity is evicted exactly as a changed
            // one is.
            OnPreUpdateEvent(@event);
            return false;
        }

        private void OnPreUpdateEvent(AbstractPreDatabaseOperationEvent @event)
        {
            PreUpdateEvent(@event);
        }

        private void PreUpdateEvent(AbstractPreDatabaseOperationEvent @event)
        {
            if (@event.Entity == null)
            {
                return;
            }

            // Entity types not listed fall to default and leave every cache untouched.
            switch (@event.Entity)
            {
                case User user:
                    UserHeaderCache(CustomerName).Remove(user);
                    break;
                case Computer computer:
                    // Computer entries are evicted straight from the MemoryCache, using the key
                    // ComputerRepository builds from the hostname, rather than through an
                    // EntitiesCache.
                    CustomerMapper.Map[CustomerName].Cache.Remove(ComputerRepository.CacheKey(computer.Hostname));
                    break;
                case MonitoredProcess _:
                case MonitoredProcFeature _:
                case MonitoredProcUnreleased _:
                case AgentProcedureTemplate _:
                case AgentStep _:
                    MonitoredProcessService.CachedEntityChanged(@event.Entity);
                    break;
                default:
                    return;
            }
        }

        public void OnPostInsert(PostInsertEvent @event)
        {
            PostInsert(@event);
        }

        private void PostInsert(PostInsertEvent @event)
        {
            if (@event.Entity == null)
            {
                return;
            }

            // After insert, only monitored-process and agent entities are handled; new User or
            // Computer rows are ignored.
            switch (@event.Entity)
            {
                case MonitoredProcess _:
                case MonitoredProcFeature _:
                case MonitoredProcUnreleased _:
                case AgentProcedureTemplate _:
                case AgentStep _:
                    MonitoredProcessService.CachedEntityChanged(@event.Entity);
                    break;
            }
        }

        public Task<bool> OnPreUpdateAsync(PreUpdateEvent @event, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<bool>(cancellationToken);
            }

            PreUpdateEvent(@event);
            // A cancelled token ends the task as cancelled; otherwise this matches the
            // synchronous path.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Runs the same work as OnPreDelete and does not look at the token.
        /// </summary>
        public Task<bool> OnPreDeleteAsync(PreDeleteEvent @event, CancellationToken cancellationToken)
        {
            OnPreUpdateEvent(@event);
            return Task.FromResult(false);
        }

        /// <summary>
        /// Completes synchronously because PostInsert does no awaited work; the token is not
        /// consulted.
        /// </summary>
        public async Task OnPostInsertAsync(PostInsertEvent @event, CancellationToken cancellationToken)
        {
            PostInsert(@event);
        }
    }
}
