/*
 * Receives broker HTTP requests, stores the valid ones through a repository and keeps reader
 * threads per customer and host/port. PersistIncomingMessage reads each request and sends
 * multipart uploads to HandleMultipartMessage and all other bodies to PersistNormaUlmMessage. That
 * method unzips, parses, checks and then either answers a command poll directly or stores the
 * message and notifies the matching thread. The reply is gzipped when it is long and the client
 * accepts gzip. _lmThreads, guarded for changes by _threadAddLock, is filled at construction and
 * on demand. It shrinks when a supervisor reports handler changes or a customer is removed.
 * Shutdown calls Stop, then JoinThreads.
 */
namespace BravaTia.Server.Listeners
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Web;
    using DAL.Domain;
    using log4net;
    using global::SeltaNo.Shared;
    using global::SeltaNo.Shared.LicenseServerPlugin;
    using Logic;
    using BravaTia.Server.DAL.Repositories;
    using BravaTia.Server.Enums;
    using BravaTia.Server.Logic.Alerts;
    using BravaTia.Server.Logic.Export;
    using BravaTia.Server.Logic.Licensing;
    using BravaTia.Server.VO;
    using BravaTia.Server.VO.BrokerMessages;
    using BravaTia.Server.VO.Licensing;
    using BravaTia.Shared.Public;
    using BravaTia.Shared.VO;
    using VO;

    public class Persistence
    {
        #region Members

        private static readonly ILog _logger= LogManager.GetLogger(typeof(Persistence));
        /// <summary>
        /// Every time zone id known to the system, collected once; a candidate server whose
        /// reported zone is not in this set is ignored.
        /// </summary>
        private static readonly HashSet<string> _allTimeZoneIds = new HashSet<string>(TimeZoneInfo.GetSystemTimeZones().Select(tz => tz.Id));

        private bool _isStopping;
        /// <summary>
        /// Held around every add to and removal from _lmThreads, and around the second lookup in
        /// ValidateThreadExists.
        /// </summary>
        private volatile object _threadAddLock=new object();
        /// <summary>
        /// Reader threads, each matched to a request by customer name and by its Contains(host,
        /// port) check.
        /// </summary>
        private volatile List<IThreadHandler> _lmThreads;
        /// <summary>
        /// Host time zones per customer, loaded from the license server repository on the first
        /// pre-3.1 broker message from that customer and only added to, never reloaded, in this
        /// class.
        /// </summary>
        private readonly Dictionary<string, List<HostTimezone>> _hostsTzOffset=new Dictionary<string, List<HostTimezone>>();

        #endregion
        
        #region Constructors

        /// <summary>
        /// Creates threads for configured customers and for stored messages before subscribing to
        /// each customer's supervisor changes.
        /// </summary>
        public Persistence()
        {
            _isStopping = false;
            _lmThreads = new List<IThreadHandler>();
            InitPortThreads();
            RegisterLmSupervisorEvents();
        }

        #endregion

        #region Event handling
        private void RegisterLmSupervisorEvents()
        {
            // Subscribes once for each customer present in the map now; customers added later
            // subscribe through the public overload.
            foreach (CustomerMapper cm in CustomerMapper.Map.Values)
            {
                cm.LmsSupervisor.HandlerUpdated += LmsSupervisor_HandlerUpdated;
            }
        }
        /// <summary>
        /// Called for a newly mapped customer: its threads are created first, then the
        /// handler-change subscription is added.
        /// </summary>
        public void RegisterLmSupervisorEvents(string customerName)
        {
            CustomerMapper cm = CustomerMapper.Map[customerName];
            InitPortThreads(cm);
            cm.LmsSupervisor.HandlerUpdated += LmsSupervisor_HandlerUpdated;
        }

        /// <summary>
        /// The customer must still be in CustomerMapper.Map here, because its supervisor is looked
        /// up after its threads are stopped.
        /// </summary>
        public void UnRegisterLmSupervisorEvents(string customerName)
        {           
            StopPortThreads(customerName);
            CustomerMapper.Map[customerName].LmsSupervisor.HandlerUpdated -= LmsSupervisor_HandlerUpdated;
        }

        /// <summary>
        /// For each reported host/port, finds its thread under the lock, stops it, waits up to 5
        /// seconds and drops it. The change type is not checked. No thread is started here:
        /// ValidateThreadExists creates a new one when the next message for that host/port arrives.
        /// </summary>
        void LmsSupervisor_HandlerUpdated(string customerName, LMsSupervisor.HandlerChangeType changeType, IList<Tuple<string, int>> hostsPorts)
        {
            foreach (var hostPort in hostsPorts)
            {
                IThreadHandler th;
                lock (_threadAddLock)
                {
                    th = _lmThreads.Find(p => p.CustomerName == customerName && p.Contains(hostPort.Item1, hostPort.Item2));
                }
                if (th != null)
                {
                    _logger.Info($"Stopping lmThread of host:[{hostPort.Item1}] port:[{hostPort.Item2}]");
                    th.RequestStop();
                    // The join runs outside the lock, so other requests can still look up and add
                    // threads while this one finishes.
                    th.Join(5000);
                    bool removed;
                    lock (_threadAddLock)
                    {
                        removed = _lmThreads.Remove(th);
                    }
                    // Remove returns false when another path, such as StopCustomerPortThreads,
                    // already took the thread out during the join.
                    if (!removed)
                    {
                        _logger.Info($"Could not remove lmThread of host:[{hostPort.Item1}] port:[{hostPort.Item2}] after LMHandler changed");
                    }
                }
            }
        }

        #endregion

        #region Handle incoming messages
        /// <summary>
        /// Handles one broker request. Any exception is logged rather than thrown, and the response
        /// is closed in every case, so the client always gets an end of response, with or without a
        /// body.
        /// </summary>
        public void PersistIncomingMessage(HttpListenerContext context)
        {
            string res = "";
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    // Multipart bodies carry file uploads and are parsed straight from the input
                    // stream; the reader is not used for them.
                    if (context.Request.ContentType.Contains("multipart/form-data"))
                    {

                        ResponseToRequest returnedResult = new ResponseToRequest();
                        res = HandleMultipartMessage(context.Request.InputStream);
                    }
                    else
                    {
                        res = PersistNormaUlmMessage(context, reader);
                    }
                }

                if (!string.IsNullOrEmpty(res))
                {
                    byte[] msg = Encoding.UTF8.GetBytes(res);
                    // res.Length counts characters. Only replies over 100 characters are
                    // compressed, and only when Accept-Encoding mentions gzip; e.g. the
                    // 37-character connection-check reply is always sent plain.
                    if (res.Length > 100 && context.Request.Headers["Accept-Encoding"] != null && 
                        context.Request.Headers["Accept-Encoding"].Contains("gzip"))
                    {
                        context.Response.AddHeader("Content-Encoding", "gzip");
                        msg = Compress(msg);
                    }

                    context.Response.OutputStream.Write(msg, 0, msg.Length);
                }

            }
            catch (Exception e)
            {
                _logger.Error("Error in reading/responding Broker, error:\n ", e);
            }
            finally
            {
                try
                {
                    // Closing happens on every path; errors while closing are swallowed, since no
                    // reply can be sent at this point anyway.
                    context.Response.OutputStream.Close();
                    context.Response.Close();
                }
                catch (Exception) { } //just to be safe
            }
        }

        /// <summary>
        /// Returns the reply XML for one non-multipart request, or an XMLBuilder error message for
        /// the first check that fails. bytes keeps the body for storage, still gzipped when zipped
        /// is true.
        /// </summary>
        private string PersistNormaUlmMessage(HttpListenerContext context, StreamReader reader)
        {
            string res = "";
            bool zipped = false;
            byte[] bytes;
            string requestStr = "";
            if (context.Request.Headers["Content-Encoding"] != null &&
                context.Request.Headers["Content-Encoding"].Contains("gzip"))
            {
                // The gzipped body is copied to memory once, so the raw bytes can be stored and
                // the same buffer decompressed for parsing.
                using (var ms = new MemoryStream())
                {
                    CopyStream(context.Request.InputStream, ms);
                    bytes = ms.ToArray();
                    ms.Position = 0;
                    requestStr = Decompress(ms);
                }

                zipped = true;
            }
            else
            {
                // An uncompressed body is read as UTF-8 text and stored as that text's UTF-8
                // bytes.
                requestStr = reader.ReadToEnd();
                bytes = Encoding.UTF8.GetBytes(requestStr);
            }

            // UrlDecode is applied only to the logged copy; the text that is parsed and stored
            // stays as received.
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Receive msg: \n" + HttpUtility.UrlDecode(requestStr));
            }

            // A connection check gets a fixed success reply and is neither parsed nor stored.
            if (requestStr.Contains("BravaTia Connection Check</ULM>"))
            {
                res = "<ULM><MESSAGE type=\"Success\" /></ULM>";
            }
            else
            {
                BrokerMessageAnalyzer bma = new BrokerMessageAnalyzer(requestStr);
                BaseBrokerMessage brokerMsg = null;
                bool exceptionOccurred = false;
                try
                {
                    brokerMsg = bma.AnalyzeHeader();
                    if (!brokerMsg.IsBroker_3_1_0_0_andUp)
                    {
                        HandleTimezone(brokerMsg);
                    }
                }
                catch (Exception e)
                {
                    // A parse or time-zone failure is logged with the whole request and returned
                    // as an error reply, and all the checks below are skipped.
                    exceptionOccurred = true;
                    string msg = $"Error parsing requestStr:{requestStr} ";
                    _logger.Error(msg, e);
                    res = XMLBuilder.BuildErrorMessage(msg);
                }

                if (!exceptionOccurred)
                {
                    // The checks run in order and the first failure sets the reply: no message, no
                    // host, non-numeric port, unset local time. Only a message that passes all
                    // four is acted on.
                    if (brokerMsg == null)
                    {
                        _logger.ErrorFormat("Empty/null broker message: {0}", requestStr);
                        res = XMLBuilder.BuildErrorMessage("Empty/null message");
                    }
                    else if (string.IsNullOrEmpty(brokerMsg.SendingHost))
                    {
                        _logger.ErrorFormat("No host found, message: {0}", requestStr);
                        res = XMLBuilder.BuildErrorMessage($"No host found. MsgType: {brokerMsg.GetType().Name}, ID:{brokerMsg.MsgId}");
                    }
                    else if (!brokerMsg.SendingPort.IsNumeric())
                    {
                        _logger.ErrorFormat("Port is empty or not numeric, message: {0}", requestStr);
                        res = XMLBuilder.BuildErrorMessage($"Port is empty or not numeric. MsgType: {brokerMsg.GetType().Name}, ID:{brokerMsg.MsgId}");
                    }
                    else if (brokerMsg.LmServerMessageLocalTime == DateTime.MinValue)
                    {
                        string msg = $"Can't persist message id:{brokerMsg.MsgId} type:{brokerMsg.GetType().Name} since LmServerMessageLocalTime is not defined. it might be that the sending host is not configured to be monitored by BravaTia.";
                        _logger.Error(msg);
                        res = XMLBuilder.BuildErrorMessage(msg);
                    }

                    else if (brokerMsg is GetBrokerCommandsMessage brokerCmdMsg)
                    {
                        _logger.DebugFormat("Processing GetBrokerCommandsMessage message id: {0} from Broker: {1}, Customer: {2}", brokerMsg.MsgId, brokerMsg.SendingHost, brokerMsg.SendingCustomer);
                        if (brokerMsg.Offline)
                        {
                            string msg =
                                $"Offline GetBrokerCommandsMessage id: {brokerMsg.MsgId} for Broker: {brokerMsg.SendingHost}, customer: {brokerMsg.SendingCustomer} (local) Sending time: {brokerMsg.LmServerMessageLocalTime} will not be processed";
                            _logger.ErrorFormat(msg);
                            res = XMLBuilder.BuildErrorMessage(msg);
                        }
                        else
                        {
                            // The broker handler is asked only when the customer's supervisor has
                            // at least one license manager handler for the sending host.
                            bool lmHandlerExists = CustomerMapper.Map[brokerMsg.SendingCustomer].LmsSupervisor.HostHasAtLeastOneHandler(brokerMsg.SendingHost);
                            if (lmHandlerExists)
                            {
                                res = (CustomerMapper.Map[brokerMsg.SendingCustomer]?.BrokersMgr.GetBrokerHandler(brokerMsg.SendingHost)).ProcessGetBrokerCommandsMessage();
                            }
                            else
                            {
                                string msg = "No license manager is configured for host " + brokerMsg.SendingHost + ". Broker message reader will not be created";
                                _logger.WarnFormat(msg);
                                res = XMLBuilder.BuildErrorMessage(msg);
                            }
                        }
                        _logger.InfoFormat("Reply: {0}", res);
                    }
                    else
                    {
                        // Port 0 selects the host's broker thread and any other port selects that
                        // license manager's thread; ValidateThreadExists creates the thread if it
                        // is missing.
                        int portNumber = int.Parse(brokerMsg.SendingPort);
                        IThreadHandler th = ValidateThreadExists(brokerMsg.SendingCustomer, brokerMsg.SendingHost, portNumber);                                           
                        if (th == null)
                        {
                            string msg = $"Message will not be persisted, Broker of customer:{brokerMsg.SendingCustomer}, host:{brokerMsg.SendingHost} , port:{brokerMsg.SendingPort} is not configured to be monitored by this BravaTia server.";
                            _logger.Warn(msg);
                            res = XMLBuilder.BuildErrorMessage(msg);
                            // A sender that no thread handles may still be recorded as a candidate
                            // license server for later configuration.
                            HandleLicenseServerCandidate(brokerMsg);
                        }
                        else
                        {
                            // The record keeps the body bytes exactly as received, with IsZipped
                            // telling whether they are gzip data, plus the sender's local time
                            // from the header.
                            var persMsg = new PersistedMessage
                            {
                                CustomerName = brokerMsg.SendingCustomer,
                                LMServer = brokerMsg.SendingHost,
                                IsZipped = zipped,
                                MsgBody = bytes,
                                MsgStatus = 1,
                                IsMultiPart = false,
                                MsgType = bma.TypeOfMessage,
                                Port = portNumber,
                                MsgLmLocalTime = brokerMsg.LmServerMessageLocalTime,
                                InsertDateUtc = DateTime.UtcNow
                            };

                            PersistedMsgRepository pmRepository = new PersistedMsgRepository("none");
                            _logger.DebugFormat("Persist msg_id:{0}, customer:{1}, server:{2}, port:{3}, type:{4}, lm local time:{5}",
                                brokerMsg.MsgId,
                                persMsg.CustomerName, persMsg.LMServer, persMsg.Port,
                                persMsg.MsgType,
                                persMsg.MsgLmLocalTime);
                            pmRepository.Add(persMsg);
                            // The reply is whatever the thread has queued for this host/port,
                            // taken before the thread is told about the new message. An empty
                            // result means PersistIncomingMessage writes no body.
                            res = th.GetResponse(persMsg.LMServer, persMsg.Port);
                            th.NotifyOnNewMessage(persMsg.MsgType);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Adds the sending host/port as a candidate server, except in SaaS mode or when any of
        /// these hold: the message is not a CompositeLogLicenseDataReaderMessage, its type or zone
        /// is missing, the zone or plugin type is unknown, the server is configured but disabled,
        /// it is already a candidate, or one more would exceed the licensed broker count.
        /// </summary>
        private static void HandleLicenseServerCandidate(BaseBrokerMessage brokerMsg)
        {
            if (CustomerMapper.SaasMode)
            {
                // not applicable in saas mode
                return;
            }

            if (!(brokerMsg is CompositeLogLicenseDataReaderMessage saasMsg) || saasMsg.LMType.IsNullOrEmpty() || saasMsg.Timezone.IsNullOrEmpty())
            {
                _logger.Debug("License Server Candidate handling is skipped since message is not of type CompositeLogLicenseDataReaderMessage or attributes LMType or Timezone are missing");
                return;
            }

            if (!_allTimeZoneIds.Contains(saasMsg.Timezone))
            {
                _logger.Error($"The timezone \"{saasMsg.Timezone}\" is not valid, the candidate server request with host: {brokerMsg.SendingHost}, port: {brokerMsg.SendingPort} will be ignored");
                return;
            }

            if (!LMPluginsManager.LicenseManagersTypes.ContainsKey(saasMsg.LMType))
            {
                _logger.Error($"The plugin type \"{saasMsg.LMType}\" for candidate server with host: {brokerMsg.SendingHost}, port: {brokerMsg.SendingPort} is missing, the candidate server request will be ignored");
                return;
            }

            LMHostBase hostCandidate = new LMHostBase { Port = int.Parse(brokerMsg.SendingPort), Hostname = brokerMsg.SendingHost };
            // A configured server with this host and port that is disabled (Enabled '0') raises a
            // console alert instead of becoming a candidate.
            LicenseServer existingDisabledCs = CustomerMapper.Map[brokerMsg.SendingCustomer].LmsSupervisor.ConfigServers?.FirstOrDefault(cs => cs.LMHosts.Any(h => h.Port == hostCandidate.Port && h.Hostname == hostCandidate.Hostname) && cs.Enabled == '0');
            if (existingDisabledCs != null)
            {
                string logMsg = "The license server is sending information via the broker but the server is disabled in BravaTia configuration.";
                string usrMsg = "Please check the broker configuration and change or enable the monitored server if required.";
                ConsoleAlertHelper.AddConsoleAlert(existingDisabledCs, logMsg, usrMsg, AlertSeverity.Warning, AlertSource.Broker, brokerMsg.SendingCustomer);
                _logger.Debug($"{existingDisabledCs.Description}: {logMsg}");
            }
            else if (CustomerMapper.Map[brokerMsg.SendingCustomer].LmsSupervisor.LicenseServerCandidates == null || 
                     !CustomerMapper.Map[brokerMsg.SendingCustomer].LmsSupervisor.LicenseServerCandidates.Any(hc => hc.LMHosts.Any(h => h.Port == hostCandidate.Port && h.Hostname == hostCandidate.Hostname)))
            {
                Dictionary<BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures, FeatureUsageInformation> usageInfo = BravaTiaLicensingManager.Instance(brokerMsg.SendingCustomer).UsageInfo;
                // One more broker must fit the licence: e.g. with 5 licensed and 5 in use, 5 + 1 >
                // 5, so an alert is raised and nothing is added.
                if (usageInfo[BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures.BROKER].InUse + 1 > usageInfo[BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures.BROKER].Quantity)
                {
                    string logMsg = $"The license server on {hostCandidate.Port}@{hostCandidate.Hostname} is sending information via the broker but has not been configured and the number of configured ports exceeds the number of licensed ports.";
                    string usrMsg = "Please check the broker configuration and change or disable some ports or contact BravaTia sales for help if required.";
                    ConsoleAlertHelper.AddConsoleAlert(null, logMsg, usrMsg, AlertSeverity.Warning, AlertSource.Broker, brokerMsg.SendingCustomer);
                    _logger.Warn(logMsg);
                    return;
                }

                if (CustomerMapper.Map[brokerMsg.SendingCustomer].LmsSupervisor.LicenseServerCandidates == null)
                {
                    // The candidate bag is created on first use.
                    CustomerMapper.Map[brokerMsg.SendingCustomer].LmsSupervisor.LicenseServerCandidates = new ConcurrentBag<LicenseServerBase>();
                }
            
                LicenseServerBase licenseServerCandidate = new LicenseServerBase()
                {
                    LicenseManagerType = saasMsg.LMType,
                    TimeZone = saasMsg.Timezone,
                    HasLicenseFile = saasMsg.HasLicenseFile ? '1' : '0',
                    LMHosts = new List<LMHostBase> { hostCandidate }
                };

                CustomerMapper.Map[brokerMsg.SendingCustomer].LmsSupervisor.LicenseServerCandidates.Add(licenseServerCandidate);
                _logger.Info($"The License Server with host: {hostCandidate.Hostname}, port: {hostCandidate.Port} was added for new configuration request.");
            }
        }

        /// <summary>
        /// Loads the customer's host zones once. For port status, license file update, command
        /// result and configuration messages, it finds the sending host (ignoring case) and passes
        /// that host's zone to FixUtcMessageTime. Other message types are left unchanged.
        /// </summary>
        private void HandleTimezone(BaseBrokerMessage brokerMsg)
        {
            if (!brokerMsg.IsBroker_3_1_0_0_andUp && !_hostsTzOffset.ContainsKey(brokerMsg.SendingCustomer))
            {
                LicenseServerRepository lsRepository = new LicenseServerRepository(brokerMsg.SendingCustomer, null);
                var lst = lsRepository.GetHostsTimeZone();
                _hostsTzOffset.Add(brokerMsg.SendingCustomer, lst);
            }

            if (brokerMsg is PortStatusMessage ||
                brokerMsg is LicenseFilesUpdateMessage ||
                brokerMsg is BrokerCommandResultMessage ||
                brokerMsg is BrokerConfigurationMessage)
            {
                HostTimezone tzHost = _hostsTzOffset[brokerMsg.SendingCustomer].Find(h => h.HostName.Equals(brokerMsg.SendingHost, StringComparison.OrdinalIgnoreCase));
                if (tzHost != null)
                {
                    // FindSystemTimeZoneById throws for an id this machine does not know; the
                    // caller's catch then turns that into an error reply.
                    var tzinfo = TimeZoneInfo.FindSystemTimeZoneById(tzHost.TimeZone);
                    brokerMsg.FixUtcMessageTime(tzinfo);
                }
                else
                {
                    // The message then continues without any time correction from this method.
                    _logger.WarnFormat("Timezone was not found for brokerMsg.SendingHost:{0}, this message will be set to NULL and will not be handled.", brokerMsg.SendingHost);
                }
            }
        }

        #endregion

        #region Thread helper functions
        /// <summary>
        /// Initializes the port thread.
        /// </summary>
        private void InitPortThreads()
        {
            // Configured customers get their threads first. Then every customer/host/port that
            // still has stored messages is checked, so those messages get a reader wherever a
            // handler can be resolved.
            foreach (CustomerMapper cm in CustomerMapper.Map.Values)
            {
                InitCustomerPortThreads(cm);
            }
            _logger.Debug("Reading JALDEREN_PERSISTED_MESSAGE to create port/broker thread handlers");
            PersistedMsgRepository pmRepository = new PersistedMsgRepository("none");
            var unreadMsgTypes = pmRepository.GetMessages();
            foreach (PersistedMessageOrigin p in unreadMsgTypes)
            {
                ValidateThreadExists(p);
            }
        }

        /// <summary>
        /// Initializes the port thread when there is a config change for a customer.
        /// </summary>
        private void InitPortThreads(CustomerMapper customerMapper)
        {
            InitCustomerPortThreads(customerMapper);
        }

        private void StopPortThreads(string customerName)
        {
            StopCustomerPortThreads(customerName);
        }


        /// <summary>
        /// Stops and removes the customer's threads under the lock without waiting for them to end.
        /// ToList copies the matches first, because the loop removes items from _lmThreads.
        /// </summary>
        private void StopCustomerPortThreads(string customerName)
        {
            lock (_threadAddLock)
            {
                foreach (IThreadHandler t in _lmThreads.Where(t=> t.CustomerName== customerName).ToList())
                {
                    t.RequestStop();
                    _lmThreads.Remove(t);
                }
            }
        }

        /// <summary>
        /// Servers flagged for server-side sampling are skipped. Each host of every other server
        /// gets a thread for its license manager port and a broker thread keyed by port 0. Hosts
        /// that repeat reuse the thread already found.
        /// </summary>
        private void InitCustomerPortThreads(CustomerMapper customerMapper)
        {
            foreach (LMHandler lmh in customerMapper.LmsSupervisor.LMHandlers)
            {
                if (lmh.ConfigServer.ServerSideSampling != '1') //do not load LM-s threads which is configured to be read by Server
                {
                    foreach (LMHost host in lmh.ConfigServer.LMHosts)
                    {
                        ValidateThreadExists(customerMapper.CustomerName, host.Hostname, host.Port);
                        ValidateThreadExists(customerMapper.CustomerName, host.Hostname, 0); // This is the broker portion
                    }
                }
            }
        }

        /// <summary>
        /// Validate that there is a thread to handle the received message, if not a thread is created.
        /// </summary>
        /// <param name="message">Persisted message.</param>
        /// <returns>Thread, null if not created</returns>
        private IThreadHandler ValidateThreadExists(PersistedMessageOrigin message)
        {
            return ValidateThreadExists(message.CustomerName, message.LMServer, message.Port);
        }

        /// <summary>
        /// Validate that there is a thread to handle the received message, if not a thread is created. Thread safe
        /// </summary>
        private IThreadHandler ValidateThreadExists(string customerName, string host, int port)
        {
            // While LM sampling is ignored, no thread is found or created, and callers treat the
            // null result as an unmonitored sender.
            if (LMsSupervisor.IgnoreLMSampling)
            {
                return null;
            }
            // The first search skips the lock when the thread already exists. The second search,
            // under the lock, keeps two requests for the same new host/port from both creating a
            // thread.
            IThreadHandler result = _lmThreads.Find(p => p.CustomerName == customerName && p.Contains(host, port));
            if (result == null)
            {
                lock (_threadAddLock)
                {
                    result = _lmThreads.Find(p => p.CustomerName == customerName && p.Contains(host, port));
                    if (result == null)
                    {
                        result = TryCreateLmThreadHandler(customerName, host, port);
                        if (result != null)
                        {
                            _lmThreads.Add(result);
                            result.Start();
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for a customer name that is neither 'none' nor mapped, for port 0 on a host
        /// with no license manager handler, and for a host/port that has no configured handler.
        /// </summary>
        private static IThreadHandler TryCreateLmThreadHandler(string customerName, string host, int port)
        {
            IThreadHandler result = null;
            if (customerName != "none" && !CustomerMapper.CustomerNames.Contains(customerName))
            {
                return null;
            }
            if (port == 0)
            {
                if (CustomerMapper.Map[customerName].LmsSupervisor.HostHasAtLeastOneHandler(host))
                {
                    _logger.DebugFormat("Creating new Broker message reader for customer: [{0}] host: [{1}] port: [{2}]", customerName, host, port);
                    result = new BrokerThreadHandler(customerName, host);
                }
                else
                {
                    _logger.WarnFormat("No license manager is configured for host {0}. Broker message reader will not be created ", host);
                }
            }
            else
            {
                LMHandler lmh = CustomerMapper.Map[customerName].LmsSupervisor.FetchLMHandlerByHostPort(host, port);
                if (lmh != null)
                {
                    _logger.DebugFormat("Creating new LicenseManager message reader for customer: [{0}] host: [{1}] port: [{2}]", customerName, host, port);
                    result = new LMThreadHandler(customerName, lmh);
                }
                else
                {
                    _logger.WarnFormat("The license manager {0}@{1} for customer {2} is not configured to be handled by this server", port, host, customerName);
                }
            }

            return result;
        }
        /// <summary>
        /// Stops and aborts threads whose customer is gone; threads of 'none' are kept. Names are
        /// copied before locking, and removal uses a second loop because the first one enumerates
        /// _lmThreads.
        /// </summary>
        public void RemovePortThreads()
        {
            //Remove all deleted customers
            var toRemove = new List<IThreadHandler>();
            var custNames = new List<string>(CustomerMapper.CustomerNames);
            lock (_threadAddLock)
            {
                foreach (IThreadHandler th in _lmThreads)
                {
                    if (th.CustomerName != "none" && !custNames.Contains(th.CustomerName))
                    {
                        th.RequestStop(); toRemove.Add(th);
                    }
                }
                foreach (IThreadHandler th in toRemove)
                {
                    th.Abort(); 
                    _lmThreads.Remove(th);
                }
            }
        }
        #endregion

        #region Service handling
        /// <summary>
        /// Only requests a stop; JoinThreads must follow to wait for each thread.
        /// </summary>
        public void Stop()
        {
            _isStopping = true;
            foreach (IThreadHandler t in _lmThreads)
            {
                t.RequestStop();
                _logger.Debug("Stopping Thread " + t.NamePrefix + " Resetting IsReading");
            }
        }

        /// <summary>
        /// Waits up to 5 seconds per thread, in list order, and aborts any thread still running, so
        /// e.g. 4 stuck threads delay shutdown by about 20 seconds.
        /// </summary>
        public void JoinThreads()
        {
            foreach (IThreadHandler t in _lmThreads)
            {
                _logger.Debug("Joining Thread " + t.NamePrefix);
                if (t.Join(5000))
                {
                    _logger.Debug("After Joining Thread " + t.NamePrefix);
                }
                else
                {
                    t.Abort();
                }
            }
        }
        #endregion

        #region Helping


        /// <summary>
        /// Takes the lower-cased text between the customerid tags, or 'none' when the opening tag
        /// is absent or at index 0. E.g. "x&lt;customerid&gt;Abc&lt;/customerid&gt;" gives
        /// startIndex 1 and endIndex 16, so Substring(13, 3) yields "abc".
        /// </summary>
        private string GetCustomerName(string inMsg)
        {
            string customerName = "none";
            int startIndex = inMsg.IndexOf("<customerid>");
            if (startIndex > 0)
            {
                int endIndex = inMsg.IndexOf("</customerid>");
                customerName = inMsg.Substring(startIndex + 12, endIndex - startIndex - 12).ToLower();
            }
            return customerName;
        }

        /// <summary>
        /// The GZipStream must be disposed before ToArray so that its final block reaches cms;
        /// MemoryStream.ToArray still works after the stream is closed.
        /// </summary>
        private byte[] Compress(byte[] inBuf)
        {
            using (var cms = new MemoryStream())
            {
                using (var inMs = new MemoryStream(inBuf))
                using (var gzs = new GZipStream(cms, CompressionMode.Compress))
                {
                    inMs.CopyTo(gzs);
                }
                return cms.ToArray();
            }
        }

        /// <summary>
        /// Decompresses in 4 KB chunks into memory, then decodes the whole result as UTF-8;
        /// disposing the GZipStream also closes inStream.
        /// </summary>
        public string Decompress(Stream inStream)
        {
            using (var msi = new MemoryStream())
            {
                using (var gs = new GZipStream(inStream, CompressionMode.Decompress))
                {
                    byte[] tmp = new byte[4096];
                    int n;
                    while ((n = gs.Read(tmp, 0, tmp.Length)) > 0)
                    {
                        msi.Write(tmp, 0, n);
                    }
                    msi.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(msi, Encoding.UTF8))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Copies until Read returns 0, then rewinds output, so the caller can read it from the
        /// start at once.
        /// </summary>
        public void CopyStream(Stream input, MemoryStream output)
        {
            byte[] buffer = new byte[16 * 1024];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
            output.Position = 0;
        }

        #endregion Helping

        #region multipart

        /// <summary>
        /// Returns a plain-text summary, or text starting with "Error !" for a missing export
        /// directory or any other failure, so parse errors never reach PersistIncomingMessage's
        /// catch.
        /// </summary>
        private string HandleMultipartMessage(Stream stream)
        {
            string result = "";
            try
            {
                HttpMultipartParser.MultipartFormDataParser parser = new HttpMultipartParser.MultipartFormDataParser(stream, Encoding.UTF8);
                
                result = HandleMultipartFiles(parser);
            }
            catch (ExportDirectoryNotExistException)
            {
                result = "Error ! Problem creating download directory";
            }
            catch (Exception e)
            {
                string msg = "Upload of file in multipart message failed";
                _logger.Error(msg, e);
                result = "Error ! " + msg;
            }

            return result;
        }

        /// <summary>
        /// Only files with TaskId above 0 are checked, and only those found on disk are reported to
        /// the customer's broker manager. The count covers every file: e.g. two task files, one of
        /// them missing, give "Download 2 files." followed by one completed note and one missing
        /// note.
        /// </summary>
        private string HandleMultipartFiles(HttpMultipartParser.MultipartFormDataParser parser)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var file in parser.Files)
            {
                _logger.Debug( $"Completed saving file: {file.FileName}. ");
                if (file.TaskId > 0)
                {
                    string msg;
                    if (File.Exists(file.FileName))
                    {
                        CustomerMapper.Map[file.CustomerId].BrokersMgr.DownloadCompleted(file);
                        msg = $"Completed download file [{file.FileName}] ";
                        sb.Append(msg);
                    }
                    else
                    {
                        msg = $"File [{file.FileName}] does not exist after download, check that path exists and writable!";
                        sb.Append(msg);
                        _logger.ErrorFormat(msg);
                    }
                }
            }

            return $"Download {parser.Files.Count} files. {sb}";
        }

        #endregion multipart
    }
}
