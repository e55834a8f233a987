/*
 * Runs as a Windows service that tracks remote agents and their processes, and tells idle
 * processes to shut down when license use is high. Each incoming TCP message is parsed and, under
 * a lock on the shared agent dictionary, updates agents, processes and their product lists.
 * Replies go out over fresh TCP connections as policy or shutdown XML. A background thread reads
 * the license manager once, then a timer rereads it and, under the same lock, drops processes and
 * agents that stopped reporting. Shutdown decisions compare idle time in seconds against a
 * millisecond timeout, and each product's license usage against a percentage threshold.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using QuadeVex.ULM.Server.Logic;
using QuadeVex.ULM.Server.Utils;
using QuadeVex.ULM.Server.VO;
using QuadeVex.ULM.Shared.Enums;
using QuadeVex.ULM.Shared.TcpLib;
using log4net;
using log4net.Config;
using Timer=System.Timers.Timer;

namespace QuadeVex.ULM.Server
{
    /// <summary>
    /// Holds all runtime state. The timings read from settings are converted to milliseconds once
    /// in the constructor and not reread, so a change to those settings takes effect only when a
    /// new instance is constructed.
    /// </summary>
    public class ULM_Services : ServiceBase
    {
        
        private IContainer components;
        private int _port;
        private int _numberOfConnections;
        private readonly static ILog _logger = LogManager.GetLogger(typeof(ULM_Services));
        private TcpServer _tcpServer;
        /// <summary>
        /// Keyed by agent host name. The TCP handler and the timer callback both lock on this
        /// dictionary itself, so new code that touches it, or the Agent objects inside it, must
        /// take the same lock.
        /// </summary>
        private Dictionary<string, Agent> _agents;
        /// <summary>
        /// Idle timeout in milliseconds; agents and processes report idle time in seconds, which
        /// the checks multiply by 1000 before comparing.
        /// </summary>
        private int _defaultIdleTimeOut;
        /// <summary>
        /// Utilization percentage; a product counts as over it only when its usage is strictly
        /// greater.
        /// </summary>
        private int _defaultThreshold;
        /// <summary>
        /// Extension cycle time in milliseconds; it is sent to new processes in the policy message
        /// and, multiplied by three, is the silence limit before processes and agents are dropped.
        /// </summary>
        private int _defaultExtensionCycleTime;
        private bool _overrideExistingProjects;
        private string _tempProjectsLocation;
        /// <summary>
        /// Created on the constructor's background thread, so it can still be null when OnStop
        /// runs.
        /// </summary>
        private Timer _lmreaderTimer;

        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit Dispose call (disposing true),
            // never from a finalizer pass.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }

        public ULM_Services()
        {
            _agents = new Dictionary<string, Agent>();
            // Logging is configured only when a config path is set; ConfigureAndWatch also reloads
            // the logger configuration whenever that file changes.
            string log_file = Properties.Settings.Default.logger_config_file;
            if (!string.IsNullOrEmpty(log_file))
            {
                XmlConfigurator.ConfigureAndWatch(new FileInfo(log_file));
                _logger.Info("ULM Server Init");
            }
            _port = Properties.Settings.Default.port;
            _numberOfConnections = Properties.Settings.Default.noOfQueuedTcpConnectios;
            // Minutes become milliseconds, so the default of 1 gives 60000; the product must fit
            // in an int, which limits the setting to 35791 minutes.
            _defaultIdleTimeOut = Properties.Settings.Default.default_idle_timeout_in_minutes * 1000 * 60;
            _defaultExtensionCycleTime = Properties.Settings.Default.default_extension_cycle_time_in_minutes * 1000 * 60;
            _defaultThreshold = Properties.Settings.Default.default_trashhold;
            _overrideExistingProjects = Properties.Settings.Default.override_existing_project_when_saving;
            _tempProjectsLocation = Properties.Settings.Default.temp_projects_location;
            // The first license-manager read and the timer setup run on a separate thread, so the
            // constructor returns without waiting for them.
            Thread licenseThreadTimer = new Thread(new ThreadStart(StartLMReaderTimer));
            licenseThreadTimer.Start(); 
            InitializeComponent();
        }

        /// <summary>
        /// start listening for messages
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            _logger.Info("Service OnStart");
            // A new listener is bound on each start, using the configured port and the configured
            // number of queued connections; messages then arrive through OnDataReceived.
            _tcpServer = new TcpServer();
            _tcpServer.Listen(_port, _numberOfConnections);
            _tcpServer.OnDataReceived += new DataReceivedEventHandler(TcpServer_OnDataReceived);
        }

        /// <summary>
        /// called when a message is received from an agent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        void TcpServer_OnDataReceived(object sender, string message)
        {
            _logger.Info("Client sent information: " + message);
            // The lock serializes message handling with the timer's cleanup, since both change
            // _agents and the agents' process dictionaries; an enumeration that overlaps such a
            // change throws.
            lock (_agents)
            {
                AnalyzeMessage(message);
            }
        }

        /// <summary>
        /// send message to an agent
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        private void SendMessageToAgent(string message, string ip, int port)
        {
            // Each message uses its own connection: connect, send, disconnect. The log text is
            // built only when Info is enabled, so the StringBuilder work is skipped otherwise.
            if ( _logger.IsInfoEnabled )
            {
                StringBuilder sb = new StringBuilder("Sending the following message to agent ");
                sb.Append(ip);
                sb.Append("on port ");
                sb.Append(port.ToString());
                sb.Append(":\r\n");
                sb.Append(message);
                _logger.Info(sb.ToString());
            }
            TcpClient tcpClient = new TcpClient();
            tcpClient.Connect(ip, port);
            // When the connection fails the message is dropped after an error is logged; nothing
            // is queued or retried, and the caller goes on to its next message.
            if (!tcpClient.Connected())
            {
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder sb = new StringBuilder("Unable to connect to agent ");
                    sb.Append(ip);
                    sb.Append("on port ");
                    sb.Append(port.ToString());
                    _logger.Error(sb.ToString());
                }
                return;
            }
            // Send failures are logged and swallowed, so the exception does not leave
            // AnalyzeMessage while the _agents lock is held, and the disconnect below still runs.
            try
            {
                tcpClient.Send(message);
            }
            catch (Exception ex)
            {
                if ( _logger.IsErrorEnabled )
                {
                    StringBuilder sb = new StringBuilder("Cannot send message:");
                    sb.Append("\r\n");
                    sb.Append(message);
                    sb.Append("\r\n");
                    sb.Append("Server ");
                    sb.Append(ip);
                    sb.Append("on port ");
                    sb.Append(port.ToString());
                    _logger.Error(sb.ToString(), ex);
                }
            }
            tcpClient.Disconnect();
        }

        /// <summary>
        /// called when BravaTia service is stopped
        /// </summary>
        protected override void OnStop()
        {
            // The timer is created on the constructor's background thread and may not exist yet;
            // only an existing timer is stopped and disposed.
            if ( _lmreaderTimer != null )
            {
                _lmreaderTimer.Stop();
                _lmreaderTimer.Dispose();
            }
        }
        

        /// <summary>
        /// periodically reads license manager information
        /// </summary>
        private void StartLMReaderTimer()
        {
            // One read happens right away, so license data exists before the first tick. Later
            // reads come from the repeating timer every license_chek_interval milliseconds, 60000
            // by default.
            LMReader.ReadLM();
            int lm_check_interval = Properties.Settings.Default.license_chek_interval;
            _logger.Info("Start reading license manager information every " + lm_check_interval.ToString() + " ms");
            _lmreaderTimer = new Timer();
            _lmreaderTimer.Elapsed += new ElapsedEventHandler(LMreaderTimer_Elapsed);
            _lmreaderTimer.Interval = lm_check_interval;
            _lmreaderTimer.Start();
        }

        /// <summary>
        /// timer event callback - reads the license manager, removes dead processes on agents and dead agents
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LMreaderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The license data is refreshed outside the lock. Only the cleanup of _agents runs
            // under it, and both removals enumerate the shared dictionaries.
            LMReader.ReadLM();
            lock (_agents)
            {
                RemoveDeadProcesses();
                RemoveDeadAgents();
            }
        }
        
        /// <summary>
        /// analyze messages received by an agent
        /// </summary>
        /// <param name="message"></param>
        private void AnalyzeMessage(string message)
        {
            // Dispatches on the message type parsed by XmlAnalyzer; any type other than the three
            // handled here is ignored. The caller holds the _agents lock for the whole call.
            string hostName;
            XmlAnalyzer xmlAnalyzer = new XmlAnalyzer( message );
            switch ( xmlAnalyzer.TypeOfMessage )
            {
                case MessageTypes.AGENT_INFO:
                    {
                        Agent newAgent = xmlAnalyzer.GetAgent();
                        // A known host has its stored Agent updated in place, so the processes
                        // already recorded for it are kept; only address, port, alive time and
                        // idle time come from the new message.
                        if (_agents.ContainsKey(newAgent.AgentHostName))
                        {
                            Agent agent = _agents[newAgent.AgentHostName];
                            if (agent.AgentIpAddress != newAgent.AgentIpAddress || agent.Port != newAgent.Port)
                            {
                                _logger.Info("Updating agents list. Agent Name: " + newAgent.AgentHostName);
                                agent.AgentIpAddress = newAgent.AgentIpAddress;
                                agent.Port = newAgent.Port;
                            }
                            // Refreshing RecentAliveTime here is what keeps RemoveDeadAgents from
                            // dropping the agent.
                            agent.RecentAliveTime = DateTime.Now;
                            agent.UserIdleTime = newAgent.UserIdleTime;
                            // Agent-wide idle check: null means nothing to shut down. Each
                            // returned id was taken from agent.Processes, so the lookup below
                            // finds it, and one shutdown message is sent per process.
                            List<int> passedProcessIds = LogAgentOut(agent);
                            if (passedProcessIds != null)
                            {
                                for (int i = 0; i < passedProcessIds.Count; i++)
                                {
                                    string shutdownMessage = XMLBuilder.BuildShutdownMessage(agent.Processes[passedProcessIds[i]], _overrideExistingProjects, _tempProjectsLocation);
                                    SendMessageToAgent(shutdownMessage, agent.AgentIpAddress, agent.Port);
                                }
                            }
                        }
                        else
                        {
                            // A first report stores the parsed Agent as it is and skips the idle
                            // check until the agent's next AGENT_INFO.
                            _logger.Info("Adding new agent to list. Agent Name: " + newAgent.AgentHostName);
                            _agents.Add(newAgent.AgentHostName, newAgent);
                        }
                    }
                    break;
                case MessageTypes.CYCLE_INFO:
                    {
                        // Cycle reports from a host that has not sent AGENT_INFO, or that was
                        // dropped as dead, are ignored entirely, including any new process they
                        // describe.
                        hostName = xmlAnalyzer.GetSenderHostName();
                        if (_agents.ContainsKey(hostName))
                        {
                            bool newProcess = false;
                            AgentProcess agentProcess = xmlAnalyzer.GetProcess();
                            Agent agent = _agents[hostName];
                            if (agent.Processes.ContainsKey(agentProcess.ProcessID))
                            {
                                // The stored process object is updated rather than replaced, and
                                // its product list is synchronized to match the report.
                                AgentProcess updatedProcess = agent.Processes[agentProcess.ProcessID];
                                updatedProcess.IdleTime = agentProcess.IdleTime;
                                updatedProcess.RecentCycleInfoTime = DateTime.Now;
                                // Removal walks forward and steps i back after RemoveAt, so the
                                // element that slid into slot i is checked too. Example: stored
                                // [A, B] and reported [B, C] removes A here, then the next loop
                                // adds C, giving [B, C].
                                for (int i = 0; i < updatedProcess.Products.Count; i++)
                                {
                                    if (!agentProcess.Products.Contains(updatedProcess.Products[i]))
                                    {
                                        _logger.Info("Removing product: " + updatedProcess.Products[i] + " for process: " + updatedProcess.ProcessID + " on computer " + agent.AgentHostName);
                                        updatedProcess.Products.RemoveAt(i);
                                        i--;
                                    }
                                }
                                // Adds reported products that are not yet stored; a product listed
                                // twice in the report is added once, because Contains is checked
                                // again after each Add.
                                for (int i = 0; i < agentProcess.Products.Count; i++)
                                {
                                    if (!updatedProcess.Products.Contains(agentProcess.Products[i]))
                                    {
                                        _logger.Info("Adding product: " + agentProcess.Products[i] + " for process: " + updatedProcess.ProcessID + " on computer " + agent.AgentHostName);
                                        updatedProcess.Products.Add(agentProcess.Products[i]);
                                    }
                                }
                            }
                            else
                            {
                                // A new process is stored as parsed and, below, is sent a policy
                                // message carrying _defaultExtensionCycleTime in milliseconds.
                                _logger.Info("Adding new process to list. Process Name: " + agentProcess.ProcessName);
                                agent.Processes.Add(agentProcess.ProcessID, agentProcess);
                                newProcess = true; 
                            }
                            if (newProcess)
                            {
                                string policyMessage = XMLBuilder.BuildPolicyMessage(agentProcess, _defaultExtensionCycleTime);
                                SendMessageToAgent(policyMessage, agent.AgentIpAddress, agent.Port);
                            }
                            // The check reads the stored process by id, so for a known process it
                            // uses the idle time just copied in. The shutdown message needs only
                            // the id and name, which the parsed copy also carries.
                            if (LogProductOut(hostName, agentProcess.ProcessID))
                            {
                                string shutdownMessage = XMLBuilder.BuildShutdownMessage(agentProcess, _overrideExistingProjects, _tempProjectsLocation);
                                SendMessageToAgent(shutdownMessage, agent.AgentIpAddress, agent.Port);
                            }   
                        }
                    }   
                    break;
                case MessageTypes.PROCESS_DEATH:
                    {
                        hostName = xmlAnalyzer.GetSenderHostName();
                        if (_agents.ContainsKey(hostName))
                        {
                            // Only the process id is used to find the entry; an unknown host or id
                            // is ignored.
                            AgentProcess agentProcess = xmlAnalyzer.GetProcess();
                            if (_agents[hostName].Processes.ContainsKey(agentProcess.ProcessID))
                            {
                                _logger.Info("Removing process " + agentProcess.ProcessName + " (" + agentProcess.ProcessID + ") from agent " + hostName);
                                _agents[hostName].Processes.Remove(agentProcess.ProcessID);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// logs agent out of license manager when idle time is passed
        /// </summary>
        /// <param name="agent"></param>
        /// <returns></returns>
        private List<int> LogAgentOut(Agent agent)
        {
            // Returns null rather than an empty list when nothing qualifies, which is why the
            // caller checks for null. Example with the one-minute default: an agent idle 75
            // seconds gives 75000 >= 60000. Every process holding any product over threshold is
            // then listed, whether or not other processes use the same product.
            List<int> passedProcesses = null;
            if (agent != null)
            {
                _logger.Info("Idle time for agent: " + agent.AgentHostName + " is: " + agent.UserIdleTime+". Default idle time out is:"+_defaultIdleTimeOut);
                if (agent.UserIdleTime * 1000 >= _defaultIdleTimeOut)
                {
                    foreach (AgentProcess agentProcess in agent.Processes.Values)
                    {
                        bool passedThreshold = false;
                        for (int j = 0; j < agentProcess.Products.Count; j++)
                        {
                            // The |= operator evaluates every product, so each product's usage is
                            // logged even after one has matched.
                            passedThreshold |= ProductPassedItsThreshold(agentProcess.Products[j]);
                        }
                        if (passedThreshold)
                        {
                            if (passedProcesses == null)
                            {
                                passedProcesses = new List<int>();
                            }
                            _logger.Info("Process " + agentProcess.ProcessName + " " + agentProcess.ProcessID + " passed its thrashhold and is to be removed");
                            passedProcesses.Add(agentProcess.ProcessID);
                        }
                    }
                }
            }
            return passedProcesses;
        }

        /// <summary>
        /// logs process out of license manager when user idle time is passed
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="processId"></param>
        /// <returns></returns>
        private bool LogProductOut(string hostName, int processId)
        {
            // Returns true when the process has been idle at least the timeout and at least one of
            // its products is over threshold with no other, still active, process on the same
            // agent holding it. Example: process 10, idle 90 s, holds X at 85% use. If process 11
            // also holds X and is idle 5 s, X alone does not trigger. A product Y over threshold
            // that no active process holds does trigger.
            bool logProductOut = false;
            if (_agents.ContainsKey(hostName))
            {
                Agent agent = _agents[hostName];
                if (agent.Processes.ContainsKey(processId))
                {
                    AgentProcess agentProcess = agent.Processes[processId];
                    if (agentProcess.IdleTime * 1000 >= _defaultIdleTimeOut)
                    {
                        for (int i = 0; i < agentProcess.Products.Count; i++)
                        {
                            bool foundOtherProductWithLowIdle = false;
                            if (ProductPassedItsThreshold(agentProcess.Products[i]))
                            {
                                foreach (AgentProcess checkAgentProcess in agent.Processes.Values)
                                {
                                    if (checkAgentProcess.ProcessID == agentProcess.ProcessID) continue;
                                    if (checkAgentProcess.Products.Contains(agentProcess.Products[i]) && checkAgentProcess.IdleTime * 1000 < _defaultIdleTimeOut)
                                    {
                                        foundOtherProductWithLowIdle = true;
                                    }
                                }
                                // One qualifying product is enough; later products can set the
                                // result but never clear it.
                                logProductOut |= !foundOtherProductWithLowIdle;
                            }
                        }
                    }
                }
            }
            return logProductOut;
        }

        /// <summary>
        /// checks if product passed threshold
        /// </summary>
        /// <param name="productName"></param>
        /// <returns></returns>
        private bool ProductPassedItsThreshold(string productName)
        {
            bool passedThreshold = false;
            // Products are matched to license-manager entries through their equivalent name.
            string productEquivalent = LMUtils.GetProductEquivalentName(productName);
            // A name that maps to no entry in LMReader.LicensedProducts leaves the result false,
            // so that product is treated as under threshold.
            if (productEquivalent != "")
            {
                if (LMReader.LicensedProducts.ContainsKey(productEquivalent))
                {
                    LicensedProduct licensedProduct = LMReader.LicensedProducts[productEquivalent];
                    // Usage as a percentage: 41 of 50 in use gives 82, above the default 80;
                    // exactly 40 of 50 gives 80, which does not pass because the test is strict.
                    // With zero total licenses the division yields Infinity, or NaN when none are
                    // in use, and NaN never passes.
                    double utilizationRate = licensedProduct.NoOfLicensesInUse / (double)licensedProduct.TotalNoOfLicense * 100;
                    if ( utilizationRate > _defaultThreshold )
                    {
                        passedThreshold = true;
                    }
                    if (_logger.IsInfoEnabled)
                    {
                        StringBuilder sb = new StringBuilder("Product: ");
                        sb.Append(productName);
                        sb.Append(" LM name: ");
                        sb.Append(licensedProduct.Name);
                        sb.Append("   Number of licenses: ");
                        sb.Append(licensedProduct.TotalNoOfLicense.ToString());
                        sb.Append("   Number of licenses in use: ");
                        sb.Append(licensedProduct.NoOfLicensesInUse.ToString());
                        sb.Append("   Usage rate: ");
                        sb.Append(utilizationRate.ToString());
                        sb.Append("   Default threshold: ");
                        sb.Append(_defaultThreshold.ToString());
                        sb.Append(".  Return value: ");
                        sb.Append(passedThreshold);
                        _logger.Info(sb.ToString());
                    }
                }
            }
            else
            {
                // When the equivalent-name lookup returns an empty name, the product counts as
                // over threshold without consulting the license data.
                passedThreshold = true;
            }
            return passedThreshold;
        }

        /// <summary>
        /// remove dead processes
        /// </summary>
        private void RemoveDeadProcesses()
        {
            foreach (Agent agent in _agents.Values)
            {
                // Ids are collected first and removed after the enumeration, because removing from
                // a Dictionary while enumerating it throws.
                List<int> processToRemove = new List<int>();
                foreach (AgentProcess agentProcess in agent.Processes.Values)
                {
                    TimeSpan span = DateTime.Now.Subtract(agentProcess.RecentCycleInfoTime);
                    double seconds = span.TotalSeconds;
                    // A process is dead after three cycle times without a cycle report; with the
                    // one-minute default, that means more than 180000 ms (3 minutes) of silence.
                    if (seconds * 1000 > _defaultExtensionCycleTime * 3)
                    {
                        processToRemove.Add(agentProcess.ProcessID);
                        if (_logger.IsInfoEnabled)
                        {
                            StringBuilder sb = new StringBuilder("Process: ");
                            sb.Append(agentProcess.ProcessName);
                            sb.Append(" in Agent: ");
                            sb.Append(agent.AgentHostName);
                            sb.Append(" has not send cycle info for more than 3 generations. It ha been removed.");
                            _logger.Info(sb.ToString());
                        }
                    }
                }
                foreach (int deadProcess in processToRemove)
                {
                    agent.Processes.Remove(deadProcess);
                }
            }
        }

        /// <summary>
        /// remove dead agents
        /// </summary>
        private void RemoveDeadAgents()
        {
            // Same collect-then-remove pattern. Here the silence is measured from the last
            // AGENT_INFO rather than from cycle reports, so an agent that sends only cycle info is
            // still dropped, and its processes go with it.
            List<string> deadAgents = new List<string>();
            foreach (Agent agent in _agents.Values)
            {
                TimeSpan span = DateTime.Now.Subtract(agent.RecentAliveTime);
                double seconds = span.TotalSeconds;
                if (seconds * 1000 > _defaultExtensionCycleTime * 3)
                {
                    deadAgents.Add(agent.AgentHostName);
                    if (_logger.IsInfoEnabled)
                    {
                        StringBuilder sb = new StringBuilder("Agent: ");
                        sb.Append(agent.AgentHostName);
                        sb.Append(" has not send \"alive\" acknowledge for more than 3 generations. It ha been removed.");
                        _logger.Info(sb.ToString());
                    }
                }
            }
            foreach (string deadAgent in deadAgents)
            {
                _agents.Remove(deadAgent);
            }
        }

        /// <summary>
        /// Performs checks on the license manager:
        /// TYPE I - locate users that holds a license without any reason.
        /// TYPE II - locate users that holds a license twice  with no reason.
        /// </summary> 
        private void LMchecks()
        {
            // These settings are read on each call, unlike the timings cached in the constructor.
            bool sendEmailAlerts = Properties.Settings.Default.send_email_alerts;
            bool maintainLmIndependently = Properties.Settings.Default.maintain_lm_independently;
            string emailServer = Properties.Settings.Default.email_server;
            int emailPort = Properties.Settings.Default.email_port;
            string emailFrom = Properties.Settings.Default.email_from;
            string emailUser = Properties.Settings.Default.email_user;
            string emailPassword = Properties.Settings.Default.email_password;
            string emailRecipient = Properties.Settings.Default.email_recipient;
            // TYPE I
            List<ProductInUse> productsInUse = LMUtils.LocateOrphanLicenses(_agents);
            // A null list means nothing was found. With both the e-mail and the
            // independent-maintenance flags off, the list is not acted on.
            if (productsInUse != null)
            {
                if (sendEmailAlerts || maintainLmIndependently)
                {
                    foreach (ProductInUse productInUse in productsInUse)
                    {
                        if (maintainLmIndependently)
                        {
                            // The process is killed before the e-mail is built, so the message can
                            // say the case was already handled.
                            LMUtils.KillProcess(productInUse);
                        }
                        if (sendEmailAlerts)
                        {
                            // A new MailSender is built for each license found, so one e-mail goes
                            // out per license.
                            MailSender mailSender = new MailSender(emailServer, emailPort, emailUser, emailPassword);
                            string emailSubject = "BravaTia© message regaurding station " + productInUse.ComputerName +
                                         " user " + productInUse.UserName;
                            StringBuilder sb = new StringBuilder("OpemLM© found that the following license is held with no reason:\r\n" +
                                          "Computer Name: ");
                            sb.Append(productInUse.ComputerName);
                            sb.Append(" user: ");
                            sb.Append(productInUse.UserName);
                            sb.Append(" product: ");
                            sb.Append(productInUse.Product.Name);
                            sb.Append(" started : ");
                            sb.Append(productInUse.StartingDate.ToString("G"));
                            if (maintainLmIndependently)
                            {
                                sb.Append("\r\nThis situation was already handled by BravaTia©");
                            }
                            mailSender.sendMail(emailFrom, emailRecipient, "", "", emailSubject,
                                                sb.ToString());
                        }
                    }
                }
            }

            
            // TYPE II
            productsInUse = LMUtils.LocateDoubleProcesses();
            // Licenses held twice get the same kill-and-mail handling; unlike the first lookup,
            // this one is not given _agents.
            if (productsInUse != null)
            {
                if ( sendEmailAlerts || maintainLmIndependently )
                {
                    foreach (ProductInUse productInUse in productsInUse)
                    {
                        if ( maintainLmIndependently )
                        {
                            LMUtils.KillProcess(productInUse);
                        }
                        if (sendEmailAlerts)
                        {
                            MailSender mailSender = new MailSender( emailServer, emailPort, emailUser, emailPassword );
                            string emailSubject = "BravaTia© message regaurding station " + productInUse.ComputerName +
                                         " user " + productInUse.UserName;
                            StringBuilder sb = new StringBuilder("OpemLM© found that the following license is held twice with no reason:\r\n" +
                                          "Computer Name: ");
                            sb.Append(productInUse.ComputerName);
                            sb.Append(" user: ");
                            sb.Append(productInUse.UserName);
                            sb.Append(" product: ");
                            sb.Append(productInUse.Product.Name);
                            sb.Append(" started : ");
                            sb.Append(productInUse.StartingDate.ToString("G"));
                            if (maintainLmIndependently)
                            {
                                sb.Append("\r\nThis situation was already handled by BravaTia©");
                            }
                            mailSender.sendMail(emailFrom, emailRecipient, "", "", emailSubject,
                                                sb.ToString());
                        }
                    }
                }
            }                        
        }
    }
}
