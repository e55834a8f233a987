/*
 * Coordinates LDAP synchronization as one lazily created shared instance. On first use it loads
 * each domain's sync definitions that run by interval or on listed days, wraps each in a
 * Synchronizer, starts them, and starts two long-running consumers. One consumer takes queued sync
 * requests one at a time and records which definition is running. The other takes reset requests
 * from a single-slot queue; a reset deletes a definition's synced entities. UI messages are parsed
 * and dispatched by type to preview, query, sync-now, enable/disable and update handlers, each
 * answering with XML. Saving new domain configuration stops this instance and builds a fresh one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using NHibernate;
using NHibernate.Linq;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.VO.LDAP;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using UIRequestHeader = BravaTia.Server.UIRequestHeader;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP
{
    /// <summary>
    /// The constructor is private, so Instance() is the only way to obtain the object. The first
    /// caller also pays for loading configuration and starting the consumer threads.
    /// </summary>
    public class SyncManager
    {
        /// <summary>
        /// Locker serializes creation of the shared instance. _syncManager holds the current
        /// instance and is cleared and replaced by RestartSyncManagerAsync.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SyncManager));
        private static readonly object Locker = new object();
        private static SyncManager _syncManager;
       
        /// <summary>
        /// These repositories are assigned in Start, not the constructor, so they are null until
        /// Start has run.
        /// </summary>
        private ConfigLdapDomainRepository _configLdapDomainRepository;
        private ConfigLdapSyncDefRepository _configLdapSyncDefRepository;
        private LdapEntityRepository _ldapEntityRepository;
        private LdapSyncEntityRepository _ldapSyncEntityRepository;
        
        /// <summary>
        /// Keyed by the definition object itself. GetSynchronizer finds entries by id with a scan
        /// over the values. The TryGetValue in UpdateSyncDef matches a key only under
        /// ConfigLdapSyncDef's equality.
        /// </summary>
        private readonly Dictionary<ConfigLdapSyncDef, Synchronizer> _synchronizerDictionary;
        /// <summary>
        /// Both consumer tasks are created unstarted. Start launches them only when LDAP is both
        /// licensed and enabled; otherwise nothing is ever taken off either queue.
        /// </summary>
        private readonly Task _syncRequestConsumer;
        private readonly Task _syncResetConsumer;
        /// <summary>
        /// Written by the sync consumer thread and read by request threads, hence volatile. -1
        /// means no sync is running. It is set just before each queued action and restored in
        /// finally. AddResetSyncRequest refuses resets while it differs from -1.
        /// </summary>
        private volatile int _currentRunningSyncDefId = -1;

        /// <summary>
        /// Unbounded queue fed by every started Synchronizer, which receives it in
        /// StartSynchronizers or UpdateSyncDef, and by SyncNow and SyncEntityNow. It has a single
        /// consumer, so synchronizations run one at a time in arrival order.
        /// </summary>
        private readonly BlockingCollection<SyncronizationRequest> _runningSyncRequestQueue =
            new BlockingCollection<SyncronizationRequest>();
        /// <summary>
        /// Cancelling this source ends the sync consumer's loop. Its token is also the one
        /// ConsumeResetRequests enumerates with.
        /// </summary>
        private readonly CancellationTokenSource _runningSyncRequestTokenSrc = new CancellationTokenSource();

        /// <summary>
        /// Capacity 1: while a reset request is still waiting in the slot, another TryAdd waits up
        /// to its timeout and then returns false.
        /// </summary>
        private readonly BlockingCollection<int> _runningResetRequestQueue = new BlockingCollection<int>(1);
        private readonly CancellationTokenSource _runningResetRequestTokenSrc = new CancellationTokenSource();

        /// <summary>
        /// Evaluated once per instance at construction. It is false for the LicenseFile and
        /// LicenseOnlineDemo types and gates starting synchronizers and the sync-now messages. A
        /// restart builds a new instance, so a license change is re-read then.
        /// </summary>
        private readonly bool _ldapEnabled =
            BravaTiaLicensingManager.Instance().BravaTiaLicenseType != BravaTiaLicenseTypes.LicenseFile &&
            BravaTiaLicensingManager.Instance().BravaTiaLicenseType != BravaTiaLicenseTypes.LicenseOnlineDemo;

        /// <summary>
        /// Pairs a definition, used for logging and for _currentRunningSyncDefId, with the delegate
        /// the consumer thread invokes.
        /// </summary>
        public class SyncronizationRequest
        {
            public ConfigLdapSyncDef SyncDef { get; set; }
            public Action SyncronizationAction { get; set; }
        }

        /// <summary>
        /// LongRunning is requested because each consumer blocks on its queue for the whole life of
        /// the manager.
        /// </summary>
        private SyncManager()
        {
            _synchronizerDictionary = new Dictionary<ConfigLdapSyncDef, Synchronizer>();
            
            _syncRequestConsumer = new Task(ConsumeSyncRequests, _runningSyncRequestTokenSrc.Token,TaskCreationOptions.LongRunning);
            _syncResetConsumer = new Task(ConsumeResetRequests, _runningResetRequestTokenSrc.Token,TaskCreationOptions.LongRunning);
        }
        
        /// <summary>
        /// Singleton get instance
        /// </summary>
        /// <returns></returns>
        public static SyncManager Instance()
        {
            // The outer check skips the lock once an instance exists. The inner check, under the
            // lock, stops two racing first callers from both constructing and starting a manager.
            if (_syncManager == null)
            {
                lock (Locker)
                {
                    if (_syncManager == null)
                    {
                        _syncManager = new SyncManager();
                        _syncManager.Start();
                    }
                }
            }
            return _syncManager;
        }
        
        /// <summary>
        /// Start the Sync manager
        /// </summary>
        private void Start()
        {
           _configLdapDomainRepository = new ConfigLdapDomainRepository("none");
           _configLdapSyncDefRepository = new ConfigLdapSyncDefRepository("none");
           _ldapEntityRepository = new LdapEntityRepository("none");
           _ldapSyncEntityRepository = new LdapSyncEntityRepository();

            // Two gates must both pass: the license includes LDAP, and its type is not one
            // excluded by _ldapEnabled. If either fails, no synchronizer or consumer is started.
            if (BravaTiaLicensingManager.Instance().IsLDAPLicensed)
            {
                if (_ldapEnabled)
                {
                    // Order matters here. The dictionary must be filled before synchronizers are
                    // started and before StartReset reads its keys. Requests enqueued by
                    // synchronizers before the consumer starts simply wait in the queue.
                    InitSyncronizers();

                    StartSynchronizers();
                    _syncRequestConsumer.Start();

                    StartReset();
                }
                else
                {
                    Logger.Info("LDAP is not enabled. Probably licensing issues.");
                }
            }
            else
            {
                Logger.Info("BravaTia license doesn't contain LDAP sync functionality.");
            }
        }

        /// <summary>
        /// Resumes a reset that never finished. ResetSync sets DuringReset to '1' when it begins
        /// and back to '0' when it ends, so a definition still flagged here is queued again. Only
        /// definitions kept by InitSyncronizers are inspected. SingleOrDefault throws if more than
        /// one is flagged, and that exception leaves Start and Instance.
        /// </summary>
        private void StartReset()
        {
            _syncResetConsumer.Start();
            var s = _synchronizerDictionary.Keys.SingleOrDefault(x => x.DuringReset == '1');
            if (s != null)
            {
                // The reset queue is new and empty at this point, so the single slot is free.
                _runningResetRequestQueue.TryAdd(s.Id,1000);
            }
        }

        /// <summary>
        /// GetConsumingEnumerable blocks until an item arrives. It ends once adding is completed
        /// and the queue is drained, or throws OperationCanceledException when the token is
        /// cancelled. Errors from an action are logged so one failing sync does not end the loop.
        /// </summary>
        private void ConsumeSyncRequests()
        {
            foreach (var request in _runningSyncRequestQueue.GetConsumingEnumerable(_runningSyncRequestTokenSrc.Token))
            {
                try
                {
                    Logger.DebugFormat("ldap syncManager is going to run synchronization for syncDef:[{0},{1}]",
                        request.SyncDef.Id, request.SyncDef.Name);
                    _currentRunningSyncDefId = request.SyncDef.Id;
                    request.SyncronizationAction();
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Error while trying to run for syncDef:[{0}-{1}]", request.SyncDef.Id, request.SyncDef.Name ), e);
                }
                finally
                {
                    // Restored even after a failure; otherwise AddResetSyncRequest would refuse
                    // every later reset.
                    _currentRunningSyncDefId = -1;
                }
            }
        }
        
        /// <summary>
        /// ResetSync already catches its own errors. This catch guards the loop against anything
        /// that escapes, so later reset requests are still served.
        /// </summary>
        private void ConsumeResetRequests()
        {
            foreach (var syncId in _runningResetRequestQueue.GetConsumingEnumerable(_runningSyncRequestTokenSrc.Token))
            {
                try
                {
                    ResetSync(syncId);
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Error while handling reset request for sync id : {0}" , syncId), e);
                }
            }
        }

        /// <summary>
        /// Rebuilds the dictionary from the stored configuration. A definition qualifies when
        /// ByInterval is '1' or it has at least one sync day. One with neither gets no
        /// synchronizer, so sync-now for it answers "unknown". Dictionary.Add throws if the same
        /// definition key appears twice.
        /// </summary>
        private void InitSyncronizers()
        {
            _synchronizerDictionary.Clear();
            var configLdapDomainList = _configLdapDomainRepository.GetAllConfiguration();
            foreach (var configLdap in configLdapDomainList)
            {
                //Get all defined Syncs in this Domain 
                var relevantSyncDefs = configLdap.LdapSyncDefs.Where(x => x.ByInterval == '1' || (x.LdapSyncDays != null &&  x.LdapSyncDays.Count >0));
                foreach (var ldapSyncDef in relevantSyncDefs)
                {
                    var synchronizer = new Synchronizer(configLdap, ldapSyncDef);
                    _synchronizerDictionary.Add(ldapSyncDef, synchronizer);
                }
            }
        }
        
        
        /// <summary>
        /// Stop the SyncManager
        /// </summary>
        internal void Stop()
        {
            //Stop the queue listening and syncExecution
            StopSyncronizers();
            //Stop the reset resetConsumer
            StopReset();
        }

        /// <summary>
        /// CompleteAdding lets the consumer drain what is already queued. The one-second pause
        /// gives it time before the token is cancelled.
        /// </summary>
        private void StopReset()
        {
            _runningResetRequestQueue.CompleteAdding();
            Thread.Sleep(1000);
            _runningResetRequestTokenSrc.Cancel();
        }
        
        /// <summary>
        /// Start all synchronizers.
        /// </summary>
        private void StartSynchronizers()
        {
            // Each synchronizer receives the shared request queue and enqueues its runs there
            // instead of synchronizing on its own thread.
            foreach (var synchronizer in _synchronizerDictionary.Values)
            {
                synchronizer.Start(_runningSyncRequestQueue);
            }
        }

        /// <summary>
        /// Stop all synchronizers.
        /// </summary>
        private void StopSyncronizers()
        {
            // After CompleteAdding, any further Add on the queue throws InvalidOperationException.
            // SyncNow's callers in ProcessMessage catch that and answer with an error. After a
            // one-second pause the consumer is cancelled and each synchronizer is stopped.
            _runningSyncRequestQueue.CompleteAdding();
            _runningResetRequestQueue.CompleteAdding();
            Thread.Sleep(1000);
            _runningSyncRequestTokenSrc.Cancel();
            foreach (var synchronizer in _synchronizerDictionary.Values)
            {
                synchronizer.Stop();
            }
        }

        /// <summary>
        /// Builds a hierarchical list of objects that represents a temporary synchronization result
        /// They will not be actually created in the BravaTia server
        ///</summary>
        private IList<HierarchyObject> BuildPreview(ConfigLdapSyncDef configLdapSyncDef)
        {
            // A throwaway Synchronizer, neither registered nor started, so a preview touches no
            // running schedule.
            var sync = new Synchronizer(configLdapSyncDef.LdapDomain, configLdapSyncDef);
            var ldapSyncEntites = sync.BuildPreview();
            if (ldapSyncEntites == null)
            {
                return null;
            }
            // Entities without a parent are the roots. Each root becomes a tree through buildNode.
            // A null preview passes null on to the XML builder.
            return ldapSyncEntites.Where(e => e.ParentLdapSyncEntity == null).Select(e => buildNode(e, null)).ToList();
        }

        /// <summary>
        /// errMessage is filled by the repository. On success the restart is pushed to the thread
        /// pool with Task.Run, so the caller gets the result without waiting through Stop's pauses
        /// of about two seconds.
        /// </summary>
        internal bool UpdateConfig(IList<ConfigLdapDomain> updatedConfigLdapDomainsList, out string errMessage)
        {
            using (var session = SessionProducer.Instance.OpenSession("none",false))
            {
                using (var tran = session.BeginTransaction())
                {
                    var res =
                        _configLdapDomainRepository.UpdateConfiguration(updatedConfigLdapDomainsList, out errMessage);
                    if (res)
                    {
                        Task.Run(() => RestartSyncManagerAsync());
                    }
                    return res;
                }
            }
        }

        /// <summary>
        /// Restart the SyncManager
        /// </summary>
        private Task RestartSyncManagerAsync()
        {
            // Runs synchronously on its pool thread. It stops this instance and clears the static
            // field, so Instance() constructs and starts a new manager from freshly read
            // configuration. The returned task is already completed. References to the old
            // instance taken earlier still point at the stopped object.
            var completionSource = new TaskCompletionSource<bool>();
            Stop();
            _syncManager = null;
            Instance();
            completionSource.SetResult(true);
            return completionSource.Task;
        }

        /// <summary>
        /// Gets a synchronizer.
        /// </summary>
        internal Synchronizer GetSynchronizer(int syncId)
        {
            // Returns null for definitions InitSyncronizers left out. SingleOrDefault throws if
            // two synchronizers share an id.
            return _synchronizerDictionary.Values.SingleOrDefault(s => s.LdapSyncDef.Id == syncId);
        }

        /// <summary>
        /// data stays null when parsing yields no message. For a group-syncs request the processed
        /// XML is transformed into the matching response type. Parse failures and other failures
        /// are told apart only by their error text.
        /// </summary>
        internal string HandleMessage(XmlAnalyzer analyzer)
        {
            string data = null;

            try
            {
                var LdapMessage = ParseMessage(analyzer);
                if (LdapMessage != null)
                {
                    data = ProcessMessage(LdapMessage);
                    if (analyzer.TypeOfMessage == MessageTypes.RequestGetLdapGroupSyncs)
                        data = RequestProcessor.Transform(data, MessageTypes.ResponseGetLdapGroupSyncs, analyzer);
                }
            }
            catch (AnalyzeLdapMessageException e)
            {
                Logger.Error("Failed to analyze Ldap message " + analyzer.Message, e);
                data = XMLBuilder.BuildErrorMessage("Failed to analyze LDAP message");
            }
            catch (Exception e)
            {
                Logger.Error("Failed to handle Ldap message " + analyzer.Message, e);
                data = XMLBuilder.BuildErrorMessage("Failed to handle LDAP message");
            }

            return data;
        }

        /// <summary>
        /// Processes an LDAP message.
        /// </summary>
        /// <param name="ldapMessage"></param>
        /// <returns></returns>
        private string ProcessMessage(ILdapMessage ldapMessage)
        {
            // A chain of type tests in which the first match wins; an unrecognized type is logged
            // and yields an empty string. The sync-now branches only enqueue work, so a success
            // reply means "queued", not "finished".
            Logger.Debug("LDAP SyncManager is about to process message: " + ldapMessage.GetType().Name);

            var message = "";

            if (ldapMessage is LdapMessageGetPreview)
            {
                message = XMLBuilder.BuildLdapPreviewResponse(BuildPreview(((LdapMessageGetPreview)ldapMessage).SyncDefinition));
            }
            else if (ldapMessage is LdapMessageGetLdapSyncs)
            {
                // The running definition id is passed to the repository together with the request.
                message = XMLBuilder.BuildLdapSyncDefResponse(_configLdapSyncDefRepository.GetAll(_currentRunningSyncDefId, (LdapMessageGetLdapSyncs)ldapMessage));
            }
            else if (ldapMessage is LdapMessageSyncNow)
            {
                try
                {
                    if (!_ldapEnabled)
                    {
                        message = XMLBuilder.BuildErrorMessage("No license for LDAP synchronization");
                        return message;
                    }

                    var syncId = ((LdapMessageSyncNow)ldapMessage).SyncId;
                    var sync = GetSynchronizer(syncId);
                    if (sync != null)
                    {
                        // Add cannot block on this unbounded queue, but it throws after Stop; the
                        // catch below turns that into an error reply.
                        SyncNow(sync);
                        message = XMLBuilder.BuildSuccessMessage();
                    }
                    else
                    {
                        message = XMLBuilder.BuildErrorMessage(string.Format("This sync (id={0}) is unknown to BravaTia server, try restarting BravaTia server.", syncId));
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(string.Format("Failed to run synchronization", ((LdapMessageSyncNow)ldapMessage).SyncId), exception);
                    message = XMLBuilder.BuildErrorMessage("Failed to run synchronization");
                }
            }
            else if (ldapMessage is LdapMessageSyncEntityNow)
            {
                try
                {
                    if (!_ldapEnabled)
                        return XMLBuilder.BuildErrorMessage("No license for LDAP synchronization");

                    var message2 = (LdapMessageSyncEntityNow)ldapMessage;

                    // Without an entity id there is nothing to map to a definition, so this
                    // returns before any lookup.
                    if (!message2.EntityId.HasValue)
                        return XMLBuilder.BuildErrorMessage("This entity should be specified");

                    // Sync runs are organized per definition, so the entity is first mapped to its
                    // definition and then to the registered synchronizer. Any exception from these
                    // lookups is caught below.
                    var syncId = GetSyncIdByEntity(message2.EntityId.Value);
                    var sync = GetSynchronizer(syncId);

                    if (sync != null)
                    {
                        SyncEntityNow(sync, message2.EntityId.Value);
                        return XMLBuilder.BuildSuccessMessage();
                    }

                    return XMLBuilder.BuildErrorMessage(string.Format("This entity (id={0}) is unknown to BravaTia server.", message2.EntityId));
                }
                catch (Exception exception)
                {
                    Logger.Error("Failed to run synchronization", exception);
                    return XMLBuilder.BuildErrorMessage("Failed to run synchronization");
                }
            }
            else if (ldapMessage is LdapMessageGetSyncEntities)
            {
                message = GetRelations((LdapMessageGetSyncEntities)ldapMessage);
            }
            else if (ldapMessage is LdapMessageEnableDisableLdapSyncDef)
            {
                message = UpdateSyncDef((LdapMessageEnableDisableLdapSyncDef)ldapMessage);
            }
            else if (ldapMessage is LdapMessageGetEntities)
            {
                message = GetEntities((LdapMessageGetEntities)ldapMessage);
            }
            else if (ldapMessage is LdapMessageUpdateLdapEntities)
            {
                message = UpdateEntities((LdapMessageUpdateLdapEntities)ldapMessage);
            }
            else if (ldapMessage is LdapMessageUpdateLdapSyncEntities)
            {
                message = UpdateSyncEntities((LdapMessageUpdateLdapSyncEntities)ldapMessage);
            }
            else if (ldapMessage is LdapMessageGetLdapSyncNames)
            {
                message = GetSyncNames((LdapMessageGetLdapSyncNames)ldapMessage);
            }
            else
            {
                Logger.Error("LDAP SyncManager Can not handle this message " + ldapMessage.GetType().Name);
            }

            return message;
        }

        /// <summary>
        /// The &gt; 0 test turns the idle value -1 into an empty name.
        /// </summary>
        internal string GetCurrentRunningSyncName()
        {
            if (_currentRunningSyncDefId > 0)
                return _configLdapSyncDefRepository.GetById(_currentRunningSyncDefId).Name;
            
            return string.Empty;
        }

        /// <summary>
        /// Get SyncDef id by entity. we call this method if we received a request of sync now for entity.
        /// we have to get the synDef in order to sync it due to the fact that we are syncing by syncDef
        /// </summary>
        /// <param name="entityId">The id of the entity</param>
        /// <returns></returns>
        private int GetSyncIdByEntity(int entityId)
        {
            return _ldapEntityRepository.GetSyncDefByEntityId(entityId).Id;
        }

        private string GetSyncNames(LdapMessageGetLdapSyncNames ldapMessageGetLdapSyncNames)
        {
            return XMLBuilder.BuildLdapSyncNamesResponse(_configLdapSyncDefRepository.GetSyncNames(ldapMessageGetLdapSyncNames));
        }

        /// <summary>
        /// Both lists share one session and one transaction. A failing id is logged and counted,
        /// the loop continues, and the rest are still committed. Load may return an uninitialized
        /// proxy, so a missing row can surface as an exception when first used, which counts as a
        /// failure. An id in both lists ends disabled because the second loop runs last. Example:
        /// ShouldSync [4,7], ShouldNotSync [9], id 7 throws → "Failed to update 1 of the entities".
        /// </summary>
        private string UpdateEntities(LdapMessageUpdateLdapEntities ldapMessageUpdateLdapEntities)
        {
            try
            {
                var numOfEntitesFailed = 0;
                using (var session = SessionProducer.Instance.OpenSession("none",false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        foreach (var entityId in ldapMessageUpdateLdapEntities.ShouldSync)
                        {
                            try
                            {
                                var entity = session.Load<LdapEntity>(entityId);
                                if (entity !=null)
                                {
                                    entity.DisableEnable('1');
                                    session.Update(entity);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(string.Format("Failed to update (ShouldSync) entity id [{0}]", entityId), e);
                                numOfEntitesFailed++;
                            }
                        }
                        foreach (var entityId in ldapMessageUpdateLdapEntities.ShouldNotSync)
                        {
                            try
                            {
                                var entity = session.Load<LdapEntity>(entityId);
                                if (entity != null)
                                {
                                    entity.DisableEnable('0');
                                    session.Update(entity);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(string.Format("Failed to update (ShouldNotSync) entity id [{0}]", entityId), e);
                                numOfEntitesFailed++;
                            }
                        }
                        transaction.Commit();

                        if (numOfEntitesFailed > 0)
                        {
                            return XMLBuilder.BuildErrorMessage(
                                "Failed to update " + numOfEntitesFailed + " of the entities , try again. ");
                        }
                        return XMLBuilder.BuildSuccessMessage("Update succeded !");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to update entities", e);
                return XMLBuilder.BuildErrorMessage("Failed to update entities, try again. ");
            }
        }

        /// <summary>
        /// Get returns null for a missing row, so unknown ids are skipped without being counted.
        /// syncId holds the XML reply, not an id. Disabling also resets RelationBuiltInBravaTia to
        /// '0'.
        /// </summary>
        private string UpdateSyncEntities(LdapMessageUpdateLdapSyncEntities ldapMessageUpdateLdapSyncEntities)
        {
            var syncId = string.Empty;
            var count = 0;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession("none",false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        LdapSyncEntity syncEntity = null;
                        foreach (var entityId in ldapMessageUpdateLdapSyncEntities.ShouldSync)
                        {
                            try
                            {
                                syncEntity = session.Get<LdapSyncEntity>(entityId);
                                if (syncEntity !=null)
                                {
                                    syncEntity.ShouldBeSync = '1';
                                    session.Update(syncEntity);
                                    // Flushing per entity sends its SQL now, so a database error
                                    // is raised inside this id's try and counted, rather than at
                                    // Commit.
                                    session.Flush();
                                }   
                            }
                            catch (Exception e)
                            {
                                Logger.Error(string.Format("Failed to update (ShouldSync) entity id [{0}]", entityId), e);
                                count++;
                            }
                        }
                        foreach (var entityId in ldapMessageUpdateLdapSyncEntities.ShouldNotSync)
                        {
                            try
                            {
                                syncEntity = session.Get<LdapSyncEntity>(entityId);
                                if (syncEntity != null)
                                {
                                    syncEntity.ShouldBeSync = '0';
                                    syncEntity.RelationBuiltInBravaTia = '0';
                                    session.Update(syncEntity);
                                    session.Flush();
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(string.Format("Failed to update (ShouldNotSync) entity id [{0}]", entityId), e);
                                count++;
                            }
                        }
                        transaction.Commit();

                        if (count > 0)
                        {
                            syncId = XMLBuilder.BuildErrorMessage("Failed to update " + count + " of the Sync Entities , try again. ");
                        }
                        else
                        {
                            syncId = XMLBuilder.BuildSuccessMessage("Update succeded !");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                syncId = XMLBuilder.BuildErrorMessage("Failed to update Sync Entities, try again. ");
                Logger.Error("Failed to update Sync Entities", e);
            }
            return syncId;
        }
        private string GetRelations(LdapMessageGetSyncEntities ldapMessageGetSyncEntities)
        {
            int total;
            // The repository reports the overall count through total, which is returned alongside
            // the list.
            return XMLBuilder.BuildLdapGetSyncEntitiesResponse(_ldapSyncEntityRepository.GetRelations(ldapMessageGetSyncEntities, out total), total);
        }

        /// <summary>
        /// The query runs when SyncId is empty or parses as an integer; the parsed value is not
        /// used further. Otherwise the builder receives a null list and total -1. Example: SyncId
        /// "abc" → (null, -1).
        /// </summary>
        private string GetEntities(LdapMessageGetEntities ldapMessageGetEntities)
        {
            var total = -1;
            IList<BravaTia.Shared.VO.LDAP.Response.LdapEntity> ldapEntitiesResponseLst = null;
            int syncId;
            if ((string.IsNullOrEmpty(ldapMessageGetEntities.SyncId) || int.TryParse(ldapMessageGetEntities.SyncId, out syncId)))
            {
                ldapEntitiesResponseLst = _ldapEntityRepository.GetEntities(ldapMessageGetEntities, out total);

                foreach (var entity in ldapEntitiesResponseLst)
                {
                    // Every returned entity is marked editable before serialization.
                    entity.Editable = "1";
                }
            }
            return XMLBuilder.BuildLdapGetEntitiesResponse(ldapEntitiesResponseLst, total);
        }

        /// <summary>
        /// Enabling persists Enabled "1" and refreshes the runtime copy of the definition. When
        /// licensed, it starts a stopped synchronizer or asks a running one to run. An unregistered
        /// definition gets a new Synchronizer that is started but never added to the dictionary, so
        /// GetSynchronizer cannot find it later. Disabling persists "0" and stops the synchronizer
        /// found by key. Failures are counted per id; the others are still committed.
        /// </summary>
        private string UpdateSyncDef(LdapMessageEnableDisableLdapSyncDef ldapMessage)
        {
            string message;
            var count = 0;

            try
            {
                using (var session = SessionProducer.Instance.OpenSession("none",false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        ConfigLdapSyncDef ldapSyncDef = null;

                        foreach (var enableSyncDefId in ldapMessage.EnableSyncDefIds)
                        {
                            try
                            {
                                ldapSyncDef = session.Load<ConfigLdapSyncDef>(enableSyncDefId);
                                if (ldapSyncDef != null)
                                {
                                    ldapSyncDef.Enabled = "1";
                                    session.Update(ldapSyncDef);

                                    var sync = GetSynchronizer(ldapSyncDef.Id);
                                    //update syncdef if in run time the sync exist
                                    if (sync != null)
                                    {
                                        sync.LdapSyncDef = ldapSyncDef; 
                                    }

                                    if (_ldapEnabled)
                                    {
                                        // Stopped decides between starting the schedule and
                                        // requesting an immediate run.
                                        var synctoRun = sync ?? new Synchronizer(ldapSyncDef.LdapDomain, ldapSyncDef);
                                        if (synctoRun.Stopped)
                                            synctoRun.Start(_runningSyncRequestQueue);
                                        else
                                            synctoRun.RequestRun();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(string.Format("Failed to enable syncId [{0}]", enableSyncDefId), e);
                                count++;
                            }
                        }

                        foreach (var disableSyncDefId in ldapMessage.DisableSyncDefIds)
                        {
                            try
                            {
                                ldapSyncDef = session.Load<ConfigLdapSyncDef>(disableSyncDefId);
                                if (ldapSyncDef != null)
                                {
                                    ldapSyncDef.Enabled = "0";
                                    session.Update(ldapSyncDef);

                                    Synchronizer sync;
                                    // This lookup is by dictionary key; the enable branch above
                                    // looks up by id.
                                    _synchronizerDictionary.TryGetValue(ldapSyncDef, out sync);
                                    //update definition if in the runtime there is a sync for this repository
                                    if (sync != null)
                                    {
                                        sync.LdapSyncDef = ldapSyncDef;
                                        sync.Stop();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(string.Format("Failed to disable syncId [{0}]", disableSyncDefId), e);
                                count++;
                            }
                        }

                        transaction.Commit();
                        if (count > 0)
                        {
                            message = XMLBuilder.BuildErrorMessage("Failed to update " + count + " of the sync definitiions try again. ");
                        }
                        else
                        {
                            message = XMLBuilder.BuildSuccessMessage("Update succeded !");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                message = XMLBuilder.BuildErrorMessage("Failed to update sync definitions, try again. ");
                Logger.Error("Failed to update sync definitions", e);
            }
            return message;
        }

        /// <summary>
        /// HandleMessage passes its XmlAnalyzer here, where it is accepted as a UIRequestHeader.
        /// </summary>
        private ILdapMessage ParseMessage(UIRequestHeader header)
        {
            return LdapMessageFactory.GetMessage(header);
        }

        /// <summary>
        /// Marks the definition DuringReset '1' before deleting, so a restart in the middle
        /// re-queues it through StartReset. The first pass uses one transaction per entity and
        /// deletes entities that have no BravaTia object (null or 0) and no sync entity of another
        /// definition. A failed entity raises an alert and the pass continues. Then it reloads the
        /// definition's remaining entities, deletes them and its sync-entity rows, and clears the
        /// flag. If anything throws outside the per-entity try, the flag stays '1'.
        /// </summary>
        private void ResetSync(int syncId)
        {
            ConfigLdapSyncDef syncDef=null;
            try
            {
                var configRep = new ConfigLdapSyncDefRepository("none");
                syncDef = configRep.GetById(syncId);
                syncDef.DuringReset = '1';
                configRep.Update(syncDef);
                var ldapEntityRep = new LdapEntityRepository("none");
                using (var session = SessionProducer.Instance.OpenSession("none",false))
                {
                    var entities = ldapEntityRep.GetEntitiesOfSync(syncId,session);
                    if (entities != null && entities.Count >0)
                    {
                        var message = string.Format("[{0}, {1}] Reset Sync: Start deleting {2} entities", syncDef.Id, syncDef.Name, entities.Count);
                        Logger.Info(message);
                        ConsoleAlertHelper.AddConsoleAlert(null, message, null, AlertSeverity.Notice, AlertSource.LDAP, "none");
                        
                        foreach (var entity in entities)
                        {
                            try
                            {
                                using (var transaction = session.BeginTransaction())
                                {
                                    //delete all the entities that not belong to only this sync. since we are in process of reset the sync we don't want these entities to return after sync.
                                    if (!entity.BravatiaObjectId.HasValue || entity.BravatiaObjectId ==0 )
                                    {
                                        //remove none bravatia from groups relation
                                          if (!entity.SyncEntities.Any(x => x.LdapSyncDef.Id != syncId))
                                            ldapEntityRep.Delete(session,new List<LdapEntity>{entity});
                                    }

                                    transaction.Commit();
                                }
                            }
                            catch (Exception e)
                            {
                                message = string.Format(" [{0}, {1}] Reset Sync: Some changes where not committed", syncDef.Id, syncDef.Name);
                                Logger.Error(message, e);
                                ConsoleAlertHelper.AddConsoleAlert(null, message, null, AlertSeverity.Alert, AlertSource.LDAP, "none");
                            }
                        }
                        //Get new all entities those whom dos not belongs here
                       entities  = ldapEntityRep.GetEntitiesOfSync(syncId, session);
                        //delete all entities and syncEntity related to this syn
                       ldapEntityRep.Delete(session, entities);

                       var ldapSyncEntityRepository = new LdapSyncEntityRepository();
                       ldapSyncEntityRepository.DeleteSyncEntitiesBySyncDefId(syncId);

                        message = string.Format("[{0}, {1}] Finished reset sync", syncDef.Id, syncDef.Name);
                        Logger.Info(message);
                        ConsoleAlertHelper.AddConsoleAlert(null, message, null, AlertSeverity.Notice, AlertSource.LDAP, "none");
                    }
                    else
                    {
                        var message = string.Format("No entities to delete during reset sync [{0}, {1}]", syncDef.Id,
                        syncDef.Name);
                        Logger.Info(message);
                        ConsoleAlertHelper.AddConsoleAlert(null, message, null, AlertSeverity.Notice, AlertSource.LDAP,
                            "none");
                    }
                }

                syncDef.DuringReset = '0';                
                configRep.Update(syncDef);
            }
            catch (Exception e)
            {                
                // syncDef may still be null if GetById failed, hence the null-conditional access.
                var message = string.Format("[{0}, {1}] Failed to reset sync", syncDef?.Id, syncDef?.Name);
                Logger.Error(message, e);
                ConsoleAlertHelper.AddConsoleAlert(null, message, null, AlertSeverity.Alert, AlertSource.LDAP, "none");
            }
        }

        private void SyncNow(Synchronizer sync)
        {
            // The method group is captured here and invoked later on the consumer thread, not on
            // the caller's thread.
            _runningSyncRequestQueue.Add(new SyncronizationRequest { SyncDef = sync.LdapSyncDef, SyncronizationAction = sync.Synchronize});
        }

        private void SyncEntityNow(Synchronizer sync, int entityId)
        {
            // The lambda captures entityId so that only that entity is synchronized when the
            // request is dequeued.
            _runningSyncRequestQueue.Add(new SyncronizationRequest { SyncDef = sync.LdapSyncDef, SyncronizationAction = () => sync.SynchronizeOneEntity(entityId) });
        }

        /// <summary>
        /// Builds the tree depth-first and links each node to its parent. Children stays unset when
        /// ChildSyncEntities is null, but becomes an empty list when the collection is empty.
        /// </summary>
        private HierarchyObject buildNode(LdapSyncEntity nodeSyncEntity, HierarchyObject parentNode)
        {
            var node = new HierarchyObject(){Name = nodeSyncEntity.Entity.Name, Parent = parentNode};

            if (nodeSyncEntity.ChildSyncEntities != null)
            {
                node.Children = new List<HierarchyObject>();
                foreach (var child in nodeSyncEntity.ChildSyncEntities)
                {
                    var res = buildNode(child, node);
                    node.Children.Add(res);
                }
            }

            return node;
        }


        /// <summary>
        /// When deleting group from BravaTia , we have to unlink sync entities from relations
        /// </summary>
        /// <param name="session"></param>
        /// <param name="userID">the id of the user</param>
        /// <param name="deletedGroups"></param>
        internal void UnlinkUserSyncEntFromRelation(ISession session, int? userID , IList<int> deletedGroups)
        {
            // Sync entities, their parents and the parents' entities are fetched eagerly in one
            // query, so the loops need no lazy loads. Nothing is committed here; the caller's
            // session owns persistence. Example: a user under groups mapped to 3 and 8, with
            // deletedGroups [8], has only the sync entity under 8 unlinked.
            var userEnts =  session.Query<LdapEntity>().FetchMany(e=>e.SyncEntities).ThenFetch(e=>e.ParentLdapSyncEntity).ThenFetch(e=>e.Entity).Where(e => e.BravatiaObjectId == userID && e.BravatiaObjectType == BravaTiaObjectTypes.User).ToArray();
            foreach (var ldapEntity in userEnts)
            {
                foreach (var ldapSyncEntity in ldapEntity.SyncEntities)
                {
                   
                    // Only relations whose parent maps to a BravaTia object can refer to a deleted
                    // group.
                    if (ldapSyncEntity.ParentLdapSyncEntity?.Entity?.BravatiaObjectId != null)
                    {
                        var groupId = ldapSyncEntity.ParentLdapSyncEntity.Entity.BravatiaObjectId.Value;
                        if (deletedGroups.Contains(groupId))
                        {
                            //let`s Unlink this user.
                            ldapSyncEntity.ShouldBeSync = '0';
                            ldapSyncEntity.UpdateRelationMissing(session);
                            session.Update(ldapSyncEntity);
                        }
                    }
                }
            }          
        }

        /// <summary>
        /// Returns whether the request was queued, together with a message for the UI. Resets are
        /// refused while a sync is running. TryAdd waits up to one second for the single slot. An
        /// exception, such as adding after Stop completed the queue, is logged and reported as
        /// false.
        /// </summary>
        internal Tuple<bool, string> AddResetSyncRequest(int syncId)
        {
            var res = false;
            var message = "";
            try
            {
                if (_currentRunningSyncDefId != -1)
                {
                    message = "can't run reset when sync is running";
                }
                else
                {
                    res = _runningResetRequestQueue.TryAdd(syncId, 1000);

                    if (!res )
                    {
                        message = "Could not handle reset sync now. there is another reset running. try later.";
                    }
                }
            }
            catch (Exception e)
            {
                message = string.Format("Failed to add reset request for syncId:{0}", syncId);
                Logger.Error(message, e);
            }

            return Tuple.Create(res, message);
        }

        /// <summary>
        /// Returns a snapshot of the volatile id; -1 means no sync is running.
        /// </summary>
        internal int GetCurrentRunningSyncDefId()
        {
            return _currentRunningSyncDefId;
        }
    }
}
