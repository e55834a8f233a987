/*
 * Registers host names as Computer records in the background. Post queues each pending name once,
 * and a consumer started by the constructor drains the queue with up to five parallel workers,
 * creating a cached Computer for any name the repository does not know yet. Stop cancels the token
 * and closes the queue.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace BravaTia.Server.Logic
{
   public class ComputerService
    {
        private ComputerRepository _repository;
        private readonly BlockingCollection<string> _queue = new BlockingCollection<string>();
        /// <summary>
        /// Holds names that are queued but not yet processed, so repeated posts of a pending name
        /// add nothing to the queue.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _dictionary = new ConcurrentDictionary<string, string>();
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        public ComputerService(ComputerRepository repository)
        {
            _repository = repository;
            Task.Factory.StartNew(StartConsumingTask, cancellationTokenSource.Token);
        }
        public void Stop()
        {
            cancellationTokenSource.Cancel();
            _queue.CompleteAdding();
            _repository = null;
        }
        private void StartConsumingTask()
        {
            // GetConsumingEnumerable waits for new items until CompleteAdding is called, so this
            // consumer runs for the lifetime of the service.
            Parallel.ForEach(_queue.GetConsumingEnumerable(), new ParallelOptions
            {
                MaxDegreeOfParallelism = 5
            }, AddHostName);
        }
        private void AddHostName(string host)
        {
            // Removing the name first lets a later Post of the same host queue it again; an empty
            // result means nothing is pending for it.
            _dictionary.TryRemove(host, out string hostname);
            if (hostname == null)
            {
                return;
            }
            var computer = _repository.GetByComputerNameCached(hostname);
            if (computer == null)
            {
                computer = new Computer() { Hostname = hostname };
                _repository.AddImmediateCached(computer);
            }
        }
        public void Post(string hostName)
        {
            if (_dictionary.ContainsKey(hostName))
                return;
            _dictionary[hostName] = hostName;
            // The queue refuses names after Stop, so later posts are dropped without error.
            try
            {
                _queue.TryAdd(hostName);
            }
            catch (InvalidOperationException)
            {
                _dictionary.TryRemove(hostName, out _);
            }
        }

    }
}
