/*
 * Keeps a queue of pending broker commands for one customer and host, and handles the messages
 * that host's broker sends. The queue is loaded lazily from the repository with commands in NEW
 * state. AddBrokerCommand and AddBrokerCommands persist commands and append them, and
 * ProcessGetBrokerCommandsMessage drains them into one XML message and marks them ON_PROCESS.
 * ProcessMsg parses incoming text through the parent manager, and HandleBrokerMessage routes it to
 * keep-alive, configuration or command-result processing. Configuration processing brings stored
 * downloadable files in line with the broker XML and also refreshes the per-port command settings.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.VO;
using BravaTia.Server.VO.BrokerMessages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using BravaTia.Server.Utils;
using SeltaNo.Shared;

namespace BravaTia.Server.Logic.Broker
{
    public class BrokerHandler
    {
        /// <summary>
        /// One logger for the class. Failures in message processing are logged here and reported to
        /// the caller as error XML rather than thrown.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger(typeof(BrokerHandler));
        /// <summary>
        /// Customer key used to open sessions and build repositories, and to look up the customer
        /// in CustomerMapper.Map.
        /// </summary>
        private string _customerName;
        /// <summary>
        /// Host this handler serves. Incoming commands must carry exactly this host name, compared
        /// case-sensitively by VerifySameHost.
        /// </summary>
        private string _host;
        /// <summary>
        /// Guards every read and change of the in-memory command queue, so that adding and draining
        /// never interleave.
        /// </summary>
        private readonly object _brokerCommandsLock = new object();
		/// <summary>
		/// Port number mapped to the command settings parsed from the last broker configuration
		/// XML. It is keyed by port alone, so two server nodes with the same port share one entry.
		/// </summary>
		private Dictionary<int, IList<PortCommandConfig>> _portsConfigurationCommands;

		//do not use directly, use only using 'InitCommandsList()' 
		private IList<BrokerLmCommands> _newCommandsList;
        
        // Connection on which MT receives the broker message.
        public BrokersManager ParentManager { get; set; }

        /// <summary>
        /// The command queue is left null here and only loaded from the database on first use, so
        /// building a handler does not query the repository.
        /// </summary>
        public BrokerHandler(BrokersManager mngr, string host, string customerName)
        {
            this._logger.InfoFormat("Creating broker handler for host name: {0}, customer Name: {1}", host, customerName);
            this.ParentManager = mngr;
			this._customerName = customerName;
			this._host = host;
			// Null is the marker InitCommandsList checks to know the queue has not been loaded
			// yet.
			_newCommandsList = null;
			_portsConfigurationCommands = new Dictionary<int, IList<PortCommandConfig>>();
        }

        /// <summary>
        /// Read-only accessors exposing the values fixed at construction.
        /// </summary>
        public string CustomerName => this._customerName;

		public string Host => this._host;

		/// <summary>
		/// Exposes the live dictionary itself, so callers see the updates made by later
		/// configuration messages.
		/// </summary>
		public Dictionary<int, IList<PortCommandConfig>> PortsConfigurationCommands => _portsConfigurationCommands;

		/// <summary>
		/// Loads the NEW commands for this host from the repository at most once. After the first
		/// load the repository is not queried again, and the in-memory list serves as the queue.
		/// </summary>
		private void InitCommandsList()
		{
				if (_newCommandsList == null)
				{
					_newCommandsList =
                        new BrokerLmCommandsRepository(_customerName).GetByBroker(_host, BrokerCommandExecutionStatus.NEW);
                }
		}

		/// <summary>
		/// Add new broker command to queue
		/// </summary>
		public BrokerLmCommands AddBrokerCommand(BrokerLmCommands command)
        {
            // The queue is loaded before the null check, so even a call with a null command
            // triggers the first repository load.
            if (_newCommandsList == null)
            {
				InitCommandsList();
			}
			if (command == null) return null;
            // A command for another host is rejected with ArgumentException, and nothing is saved
            // or queued.
            if (VerifySameHost(command.ParentHost.Hostname))
            {
                // This is a live object. Must synchronize access to it.
                lock (_brokerCommandsLock)
                {
                    // A fresh session and transaction persist the command, presumably giving it
                    // the ID that ProcessGetBrokerCommandsMessage later uses to update its status.
                    using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false, 120, null))
                    {
                        using (ITransaction transaction = session.BeginTransaction())
                        {
                            session.Save(command);
                            transaction.Commit();
                        }
                    }
                    // The command joins the queue only after Commit returns. If saving throws, the
                    // in-memory queue stays unchanged.
                    _newCommandsList.Add(command);
                }
                this._logger.InfoFormatEx($"Add Broker command: {command}");
                return command;
            }
            else
            {
                // This should never happen.
                throw new ArgumentException($"Command does not fit current host: {this._host}", nameof(command));
            }
        }

		/// <summary>
		/// Add new broker commands to queue
		/// </summary>
		public void AddBrokerCommands(List<BrokerLmCommands> commands)
        {
            // The lazy load happens before the empty check, as in the single-command version.
            if (_newCommandsList == null)
            {
				InitCommandsList();
			}
			// A null or empty list returns quietly, with nothing logged or saved.
			if (commands.IsNullOrEmpty()) return;
            // The whole batch is checked first, so one foreign or mixed host rejects every command
            // before any of them is saved.
            if (VerifySameHost(commands))
            {
                this._logger.InfoFormatEx($"Adding {commands.Count} commands");
                // This is a live object. Must synchronize access to it.
                lock (_brokerCommandsLock)
                {
                    // All commands are saved in one transaction under the queue lock, and each one
                    // is appended to the queue inside the loop as it is saved.
                    using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false, 120, null))
                    {
                        using (ITransaction transaction = session.BeginTransaction())
                        {
                            foreach (var command in commands)
                            {
                                session.Save(command);
                                _newCommandsList.Add(command);
                                this._logger.InfoFormatEx($"Add Broker command: {command}");
                            }
                            // The single commit covers the whole batch.
                            transaction.Commit();
                        }
                    }
                }
            }
            else
            {
                // This should never happen.
                throw new ArgumentException($"Not all commands have same host or host does not fit current host: {this._host}", nameof(commands));
            }
        }
        
        /// <summary>
        /// This is a case-sensitive ordinal comparison. It differs from the case-insensitive host
        /// matching used when parsing broker configuration XML.
        /// </summary>
        private bool VerifySameHost(string host)
        {
            return host.Equals(_host);
        }

        /// <summary>
        /// Collects the distinct host names of the commands. The batch passes only when exactly one
        /// name appears and it equals this handler's host; for example, hosts {"a","a"} pass for
        /// host "a", but {"a","b"} fail.
        /// </summary>
        private bool VerifySameHost(List<BrokerLmCommands> commands)
        {
            //transform to a list of hosts
            var hosts = commands.Select(c => c.ParentHost.Hostname).Distinct();

            //if there are more than one, return false
            if (hosts.Count() == 0 || hosts.Count() > 1) return false;

            //return if this host is the only specified host in the given commands
            return VerifySameHost(hosts.First());
        }

        /// <summary>
        /// Encode current broker new commands list to XML and clear the commands list
        /// </summary>
		public string ProcessGetBrokerCommandsMessage()
        {
			// Makes sure the queue exists before the lock is taken, so the body can rely on a
			// loaded list.
			if (_newCommandsList == null)
			{
				InitCommandsList();
			}
			// This is a live object. Must synchronize access to it.
			lock (_brokerCommandsLock)
            {
                // Get XML message
                string xmlString = "";

                // If there are commands to execute then add them...
                if (!_newCommandsList.IsNullOrEmpty())
                {
                    // Everything below runs only when commands are queued. Otherwise the method
                    // returns an empty string, which callers receive as "nothing to send".
                    this._logger.InfoFormat("Pack {0} commands to send to broker host:{1}", _newCommandsList.Count, _host);
                    // Command times are rendered in the host's own time zone, or UTC when none is
                    // configured.
                    TimeZoneInfo hostTimeZone = GetHostTimeZone();
                    xmlString = XMLBuilder.BuildBrokerLmCommandsMessage(_newCommandsList, _host, hostTimeZone);
					// Every queued ID is marked ON_PROCESS in one repository call, then the list
					// is cleared. A second call returns "" until new commands are added.
					var commndsRep = new BrokerLmCommandsRepository(_customerName);
					//update status of sent commands to ON_PROCESS
                    commndsRep.UpdateCommandsStatus(_newCommandsList.Select(nc => nc.ID).ToList(), BrokerCommandExecutionStatus.ON_PROCESS);
					//clear current commands list
					_newCommandsList.Clear();
                }

                // The lock is released only after the XML is built, the statuses are updated and
                // the list is cleared, so a command added meanwhile cannot be cleared without
                // being sent.
                return xmlString;
            }
        }
        
        /// <summary>
        /// Get time zone info from the current broker host.
        /// If the host has no configured timezone - return UTC current configuration
        /// </summary>
        private TimeZoneInfo GetHostTimeZone()
        {
            // UTC is the fallback when no enabled configuration server lists this host.
            var timeZoneInfo = TimeZoneInfo.Utc;

			// Get the Configuration Server for this host
			var foundConfigServer = CustomerMapper.Map[_customerName].LmsSupervisor.ConfigServers?
					.FirstOrDefault<LicenseServer>(cs => cs.LMHosts.Any<LMHost>(h => h.Hostname == _host) && cs.Enabled == '1');
			
			// The match needs an enabled server (Enabled == '1') whose LMHosts include this exact
			// host name. The first such server wins, and a null ConfigServers collection also
			// leads to UTC.
			if (foundConfigServer != null)
			{
				// FindSystemTimeZoneById expects a system time zone id. An id it cannot find makes
				// it throw, and that exception propagates out of ProcessGetBrokerCommandsMessage.
				timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(foundConfigServer.TimeZone);
				this._logger.InfoFormat("Located timezone: [{0}] for BrokerCommands of host: {1}", timeZoneInfo, _host);
			}
			else
			{
				this._logger.ErrorFormat("Can't find time zone for Broker in host {0}. Setting UTC", _host);
			}
            return timeZoneInfo;
        }
        
		/// <summary>
		/// Process a message received from a LM server host
		/// </summary>
		public string ProcessMsg(string msg, DateTime messageInsertDateUtc)
		{
			// Process the message
			var brokerMessage = ParentManager.ParseMessage(msg);
			// Parsing is delegated to BrokersManager. Whatever it returns goes to the type switch
			// below.
			return HandleBrokerMessage(brokerMessage, messageInsertDateUtc);
		}

		/// <summary>
		/// Process a broker message
		/// </summary>
		public string HandleBrokerMessage(BaseBrokerMessage message, DateTime messageInsertDateUtc)
        {
            // Message types with no case, and a null message, fall through the switch and yield
            // this empty string.
            string returnMsg = "";

            // The type pattern cases select the handler by the message's runtime type. Each
            // handler returns "" on success or error XML on failure.
            switch (message)
            {
                case BrokerKeepAliveMessage brokerKeepAliveMessage:
                    returnMsg = this.ProcessBrokerKeepAliveMessage(brokerKeepAliveMessage, messageInsertDateUtc);
                    break;
                case BrokerConfigurationMessage brokerConfigurationMessage:
                    returnMsg = this.ProcessBrokerConfigurationMessage(brokerConfigurationMessage);
                    break;
                case BrokerCommandResultMessage commandResultMessage:
                    returnMsg = this.ProcessCommandExecResultMessage(commandResultMessage);
                    break;
            }

            return returnMsg;
        }
        
        /// <summary>
        /// Processes broker's configuration messages
        /// </summary>
        private string ProcessBrokerConfigurationMessage(BrokerConfigurationMessage brokerConfigurationMessage)
        {
            // An empty string signals success, and only the catch block replaces it with error
            // XML.
            string retVal = string.Empty;

            try
            {
                // Loads every host record with the sending host name, one per configured port, so
                // files can be matched per port.
                var lmHostsRepository = new LicenseServerRepository(brokerConfigurationMessage.SendingCustomer, null);
                IList<LMHost> licHosts = lmHostsRepository.GetHostsByHostname(brokerConfigurationMessage.SendingHost);
                //parse the broker xml
                IList<LmFilesForDownload> files = GetFilesForDownloadAndCommandsFromXml(licHosts, brokerConfigurationMessage.BrokerXml, brokerConfigurationMessage.SendingHost);
                var lmsRepository = new LmFilesForDownloadRepository(brokerConfigurationMessage.SendingCustomer);

                // Deletes stored files the broker no longer reports. A stored file is kept only if
                // the parsed list has an entry for the same host with equal FileName and
                // PathOnHost.
                foreach (var host in licHosts)
                {
                    foreach (var dbHostFile in lmsRepository.GetByLmHost(host))
                    {
                        //check if the file still exists in the broker
                        if (files.Where(x => x.LmHost == host &&
                                                    x.FileName.Equals(dbHostFile.FileName) &&
                                                    x.PathOnHost.Equals(dbHostFile.PathOnHost))
                                 .FirstOrDefault() == null)
                        {
                            // A failed delete is logged and skipped, so one bad row does not stop
                            // the rest of the cleanup or the save below.
                            try
                            {
                                lmsRepository.Remove(dbHostFile);
                            }
                            catch (Exception e)
                            {
                                _logger.Error($"Could not remove lmFileForDownload name:{dbHostFile.FileName}, lmhost:{host.Hostname}\\{host.Port}", e);
                            }
                        }
                    }
                }

                // The parsed files are saved or updated after the deletions, so the stored set
                // ends up matching the broker XML.
                lmsRepository.SaveOrUpdate(files);
            }
            catch (Exception e)
            {
                this._logger.Error("Failed to Process BrokerConfigurationMessage  ", e);
                // Any failure, including a parse exception rethrown by the XML reader, becomes an
                // error message returned to the broker instead of an exception.
                retVal = XMLBuilder.BuildErrorMessage(string.Format("Failed to Process BrokerConfigurationMessage  "));
            }

            return retVal;
        }


        /// <summary>
        /// Walks every server/ports/port node in the broker XML. For each port whose host and
        /// number match a database host, it collects log, license and option files to download and
        /// records the port's command settings. Ports with no database match are ignored entirely.
        /// </summary>
        public IList<LmFilesForDownload> GetFilesForDownloadAndCommandsFromXml(IList<LMHost> dbHosts, XmlDocument brokerXml, string hostName)
        {
            IList<LmFilesForDownload> files = new List<LmFilesForDownload>();
            // Missing required nodes, malformed numbers or booleans, or more than one matching
            // host for a port all throw. The exception is logged with the full XML and rethrown.
            try
            {
                //get all 'port' configuration
                foreach (XmlNode serversNode in  brokerXml.SelectNodes(@"//servers//server"))
                {
                    // The server host text is compared to database host names ignoring case, so
                    // "SRV1" matches "srv1".
                    string serverHost = serversNode.SelectSingleNode(@"host").InnerText;
                    foreach (XmlNode portNode in serversNode.SelectNodes(@"ports//port"))
                    {
                        // int.Parse throws on a non-numeric port, which aborts parsing of the
                        // whole document.
                        int portNumber = int.Parse(portNode.SelectSingleNode(@"portNumber").InnerText);
                        //first get host port according to configuration in broker xml
                        var hostPort = dbHosts.Where(x => x.Hostname.Equals(serverHost, StringComparison.OrdinalIgnoreCase) && x.Port == portNumber).SingleOrDefault();
                        //if host and port are exists in DB
                        if (hostPort != null)
                        {
                            //add log Files
                            foreach (XmlNode logNode in portNode.SelectNodes(@"logFiles//log"))
                            {
                                // Only enabled log entries are kept. The description text becomes
                                // the file name, and the filePath text becomes the path on the
                                // host.
                                if (Boolean.Parse(logNode.SelectSingleNode(@"enabled").InnerText))
                                {
                                    var file = new LmFilesForDownload()
                                    {
                                        LmHost = hostPort,
                                        PathOnHost = logNode.SelectSingleNode(@"filePath").InnerText,
                                        FileName = logNode.SelectSingleNode(@"description").InnerText,
                                    };
                                    AddFile(files, file);
                                }
                            }


                            #region license files
                            // This flag selects which node holds the license path: licenseFilePath
                            // when false, manualLicenseFilePath when true. Either way the path is
                            // split the same way.
                            bool isLicensePathManuallyConfigured = Boolean.Parse(portNode.SelectSingleNode(@"isLicensePathManuallyConfigured").InnerText);
                            // License files are numbered per port starting at 1. For example, a
                            // path with two entries yields "license file 1" and "license file 2".
                            int licFileIndex = 0;
                            if (!isLicensePathManuallyConfigured)
                            {
                                //add license Files
                                var licensePath = portNode.SelectSingleNode(@"licenseFilePath").InnerText;
                                // Each part of the split path becomes a separate download entry.
                                foreach (var filePath in ParseLicensePath(licensePath))
                                {
                                    ++licFileIndex;
                                    var file = new LmFilesForDownload()
                                    {
                                        LmHost = hostPort,
                                        PathOnHost = filePath,
                                        FileName = $"license file {licFileIndex}",
                                    };
                                    AddFile(files, file);
                                }
                            }
                            else
                            {
                                //add license Files
                                var licensePath = portNode.SelectSingleNode(@"manualLicenseFilePath").InnerText;
                                // Same numbering as the automatic branch, applied to the manual
                                // path.
                                foreach (var filePath in ParseLicensePath(licensePath))
                                {
                                    ++licFileIndex;

                                    var file = new LmFilesForDownload()
                                    {
                                        LmHost = hostPort,
                                        PathOnHost = filePath,
                                        FileName = $"license file {licFileIndex}",
                                    };
                                    AddFile(files, file);
                                }
                            }
                            #endregion

                            //add option file (only single file for port is allowed)
                            var optionFile = new LmFilesForDownload()
                            {
                                LmHost = hostPort,
                                PathOnHost = portNode.SelectSingleNode(@"vendors//vendor//optionFile//path")?.InnerText,
                                FileName = portNode.SelectSingleNode(@"vendors//vendor//optionFile//fileDescription")?.InnerText,
                            };
                            // Only the first vendor's option file is read, through
                            // SelectSingleNode. A missing node gives a null path, and no entry is
                            // added.
                            if (!String.IsNullOrEmpty(optionFile.PathOnHost))
                            {
                                //if file is not valid (probabely just name or path are missing)
                                //2.2.1.35 bug fixing – for some reason BravaTia Server is trying to download an option file located in a table without specifying the file name or path – eventually the download request is failing
                                AddFile(files, optionFile);
                            }

                            //add port commands
                            var cmmndNodes = portNode.SelectNodes(@"commands//command");
                            // A fresh list replaces any earlier settings for this port, so
                            // commands dropped from the XML disappear.
                            var portCommands = new List<PortCommandConfig>();
                            foreach (XmlNode cmdNode in cmmndNodes)
                            {
                                // Keys that do not parse as a BrokerCommands value are skipped
                                // without logging. For keys that do parse, the enabled flag must
                                // be a valid boolean.
                                if (Enum.TryParse<BrokerCommands>(cmdNode.SelectSingleNode(@"key").InnerText, out BrokerCommands cmd))
                                {
                                    var isEnabled = Boolean.Parse(cmdNode.SelectSingleNode(@"enabled").InnerText);
                                    portCommands.Add(new PortCommandConfig() { Command = cmd, IsEnabled = isEnabled });
                                }
                            }

                            // An existing entry is replaced rather than merged, so the dictionary
                            // reflects the most recent configuration message.
                            if (_portsConfigurationCommands.ContainsKey(portNumber))
                            {
                                _portsConfigurationCommands[portNumber] = portCommands;
                            }
                            else
                            {
                                _portsConfigurationCommands.Add(portNumber, portCommands);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to parse broker xml to get available files for download for host:{hostName}. xml:{brokerXml.OuterXml} ", e);
                throw;
            }
            return files;
        }

        /// <summary>
        /// Invalid entries are logged and dropped rather than thrown, so one incomplete file node
        /// does not abort parsing.
        /// </summary>
        private void AddFile(IList<LmFilesForDownload> files, LmFilesForDownload newFile)
        {
            if (FileIsValid(newFile))
            {
                files.Add(newFile);
            }
            else
            {
                _logger.ErrorFormat("File is not valid. one of the required properties is empty. Name:[{0}] Path On Host:[{1}]. ", newFile.FileName, newFile.PathOnHost);
            }
        }

        /// <summary>
        /// Checks if the given file is valid for downloading
        /// </summary>
        /// <param name="newFile">The file</param>
        /// <returns>true if the file is valid for downloading</returns>
        private bool FileIsValid(LmFilesForDownload newFile)
        {
            // A file needs both a name and a path to be downloadable. An empty value in either
            // makes it invalid.
            if (String.IsNullOrEmpty(newFile.FileName))
            {
                return false;
            }

            if (String.IsNullOrEmpty(newFile.PathOnHost))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits a license path string into separate paths. It splits on ';' and on ':' unless
        /// that colon is followed by a backslash, which keeps drive letters intact. For example,
        /// "C:\a.lic:D:\b.lic" gives "C:\a.lic" and "D:\b.lic".
        /// </summary>
        private List<string> ParseLicensePath(string licenseFilePath)
        {
            List<string> files = new List<string>();

            // A null or empty path yields an empty list, so no license entries are added for the
            // port.
            if (!String.IsNullOrEmpty(licenseFilePath))
            {
                //':' but avoid 'c:\' for example 
                Regex regex = new Regex(@":(?!\\)|;");

                string[] licenseFilePathParts = regex.Split(licenseFilePath);

                for (int i = 0; i < licenseFilePathParts.Length; i++)
                {  
                    // Whitespace-only fragments, such as those left by a trailing ';', are
                    // discarded.
                    if (!licenseFilePathParts[i].IsNullOrWhiteSpace())
                    {
                        files.Add(licenseFilePathParts[i]);
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Processes broker's keep-alive messages
        /// </summary>
        private string ProcessBrokerKeepAliveMessage(BrokerKeepAliveMessage brokerKeepAliveMessage, DateTime msgInsertDateUtc)
        {
            string retVal = string.Empty;

            try
            {
                // The domain Broker is filled from the keep-alive message, and its Hostname and
                // LocalTime drive the checks below.
                DAL.Domain.Broker broker = new DAL.Domain.Broker();
                broker.Init(brokerKeepAliveMessage);

                LicenseServerRepository lsRepository =
                    new LicenseServerRepository(brokerKeepAliveMessage.SendingCustomer, null);
                // A host name with no configured license server hosts falls into the warning
                // branch, and no Broker record is saved.
                var foundHosts = lsRepository.GetHostsByHostname(broker.Hostname);
                
                // The time zone of the first matching host's license server is used, even when
                // several ports match.
                if (foundHosts != null && foundHosts.Count > 0)
                {
                    //calculate the time offset between the delta UTC and broker UTC (by timezone)
                    // Get timezone info
                    var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(foundHosts[0].LicServer.TimeZone);
                    // This converts the broker's reported local time to UTC with that zone's
                    // offset at that moment. For example, 12:00 local in a UTC+2 zone becomes
                    // 10:00 UTC. If the message was stored at 09:52 UTC, the difference is 8
                    // minutes.
                    TimeSpan timeSpan = timeZoneInfo.GetUtcOffset(broker.LocalTime.Value);
                    // Get time offset
                    TimeSpan brokerTime = (broker.LocalTime.Value - timeSpan) - msgInsertDateUtc;

                    // More than 5 minutes apart in either direction marks TIME_ERROR and raises an
                    // alert, unless the broker reports itself offline.
                    if ((Math.Abs(brokerTime.TotalMinutes) > 5) && !brokerKeepAliveMessage.Offline)
                    {
                        broker.State = BrokerState.TIME_ERROR.ToString();
                        string errorMessage = string.Format("Clocks are not synchronized, check timezone configuration for license server {0} ({1}@{2}), and time on the machine {3} itself ({4})",
                                        foundHosts[0].LicServer.Description,
                                        foundHosts[0].Port,
                                        foundHosts[0].Hostname,
                                        broker.Hostname,
                                        broker.LocalTime);
                        
                        this._logger.Error(errorMessage);

                        var consoleAlertRepository = new ConsoleAlertRepository(brokerKeepAliveMessage.SendingCustomer);
                        // The alert is tied to the first matching host's license server and
                        // stamped with the current UTC time.
                        var alert = new ConsoleAlert
                        {
                            AlertTitle = errorMessage,
                            ParentServer = foundHosts[0].LicServer,
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Severity = "Alert",
                            Source = AlertSource.Broker
                        };

                        consoleAlertRepository.Add(alert);
                    }
                    else
                    {
                        broker.State = BrokerState.OK.ToString();
                    }

                    // The broker record is inserted or updated in both the OK and TIME_ERROR
                    // cases, so the stored state reflects the latest keep-alive.
                    BrokerRepository brokerRepository = new BrokerRepository(brokerKeepAliveMessage.SendingCustomer);
                    if (brokerRepository.Contains(broker))
                    {
                        this._logger.Debug($"found broker for host:{broker.Hostname} . Updating information. ");

                        brokerRepository.Update(broker);
                    }
                    else
                    {
                        this._logger.Debug($"Add new broker. (since could not find broker for host:{broker.Hostname}) . ");

                        brokerRepository.Add(broker);
                    }
                }
                else
                {
                    // An unknown host produces a warning alert with no parent server.
                    string msg = $"BrokerKeepAlive message received from an unknown host: {broker.Hostname}. Please check License server configuration.";
                    _logger.Warn(msg);
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(brokerKeepAliveMessage.SendingCustomer);
                    ConsoleAlert alert = new ConsoleAlert
                    {
                        AlertTitle = msg,
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Severity = "Warning",
                        Source = AlertSource.Broker
                    };
                    consoleAlertRepository.Add(alert);
                }
            }
            catch (Exception exc)
            {
                // Any failure, such as an unknown time zone id or a missing LocalTime, is logged
                // and returned to the broker as error XML.
                this._logger.Error("Failed to Process BrokerKeepAliveMessage Message ", exc);

                retVal = XMLBuilder.BuildErrorMessage(string.Format("Failed to Process BrokerKeepAliveMessage Message "));
            }

            return retVal;
        }

        private string ProcessCommandExecResultMessage(BrokerCommandResultMessage commandResultMessage)
        {
            string retVal = string.Empty;
            // The status arrives as text and is converted below.
            this._logger.InfoFormatEx($"New commandResultMessage for commandId {commandResultMessage.CommandId} Result: {commandResultMessage.Status}");

            try
            {
                var brokerCommandsRepository = new BrokerLmCommandsRepository(commandResultMessage.SendingCustomer);
                // Enum.Parse is case-sensitive by default. An unrecognized status throws, which
                // lands in the catch and returns error XML.
                var status =
                    (BrokerCommandExecutionStatus) Enum.Parse(typeof(BrokerCommandExecutionStatus),
                        commandResultMessage.Status);
                // The stored status is updated before any alert is built, so it changes even if
                // building the alert fails later.
                brokerCommandsRepository.UpdateCommandStatus(commandResultMessage.CommandId, status);

                //not interested in commands which ended on 'on_process state', although probably should be an alert
                if (status == BrokerCommandExecutionStatus.ERROR || status == BrokerCommandExecutionStatus.NEW || status == BrokerCommandExecutionStatus.OK)
                {
                    // Only final results produce an alert. NEW is reported together with ERROR as
                    // a failure, and OK as success.
                    BrokerLmCommands brokerLmCommnd = brokerCommandsRepository.GetById(commandResultMessage.CommandId);

                    // The handler is looked up by sending host and port. It may be null, in which
                    // case the alert is added without a configuration server.
                    LMHandler lmHndlr = CustomerMapper.Map[commandResultMessage.SendingCustomer].LmsSupervisor.FetchLMHandlerByHostPort(commandResultMessage.SendingHost, commandResultMessage.SendingPort);
                    
                    string title = null;
                    AlertSeverity severity;

                    // ERROR and NEW produce an Alert-severity entry that includes the broker's
                    // message, and OK produces a Notice.
                    if (status == BrokerCommandExecutionStatus.ERROR || status == BrokerCommandExecutionStatus.NEW)
                    {
                        title = "Host: " + commandResultMessage.SendingHost + ", Broker failed to execute command: "
                                     + brokerLmCommnd.Command.ToString() + ", error: " + commandResultMessage.Message;
                        severity = AlertSeverity.Alert;

                        this._logger.Error(title);
                    }
                    else
                    {
                        title = "Host: " + commandResultMessage.SendingHost + ", Broker succeeded to execute command: "
                                     + brokerLmCommnd.Command.ToString();
                        severity = AlertSeverity.Notice;
                        
                        this._logger.Info(title);
                    }

                    
                    string body = null;
                    // The alert body is built only when the command has stored data. Otherwise it
                    // stays null.
                    if (!brokerLmCommnd.CommandData.IsNullOrEmpty())
                    {
                        string data = brokerLmCommnd.GetData();
                        if (brokerLmCommnd.Command == BrokerCommands.fetch_file)
                        {
                            body = "The file path on BravaTia Server machine: " + data;
                        }
                        else if (brokerLmCommnd.Command == BrokerCommands.upload_license_file_reread ||
                                 brokerLmCommnd.Command == BrokerCommands.upload_license_file_restart)
                        {
                            // The colon search starts at index 2 so a drive-letter colon is
                            // skipped. For example, "C:\lic\a.lic:xyz" yields "C:\lic\a.lic".
                            body = "The file path on LM server machine: " + data.Substring(0, data.Trim().IndexOf(':', 2));
                        }
                        else
                        {
                            body = "Command data: " + data;
                        }
                    }

                    // The alert is added under the customer that sent the result.
                    ConsoleAlertHelper.AddConsoleAlert(lmHndlr?.ConfigServer,
                        title,
                        body,
                        severity,
                        AlertSource.Broker,
                        commandResultMessage.SendingCustomer);
                }
            }
            catch (Exception exc)
            {
                this._logger.Error("Failed to Process Command Exec Result Message ", exc);

                // The error message names the command ID and the raw status text, so a failed
                // update can be traced to its command.
                retVal = XMLBuilder.BuildErrorMessage(string.Format("Failed to Process Command Exec Result Message for command {0} with status {1}",commandResultMessage.CommandId,commandResultMessage.Status));
            }

            return retVal;
        }
    }
}
