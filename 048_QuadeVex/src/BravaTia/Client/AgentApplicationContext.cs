/*
 * Runs the agent as a tray icon with no main window and relays XML messages between local
 * processes and the server. Local messages arrive through MessageSender, are checked for shutdown
 * notices, and are forwarded with host details. Each server send, including the periodic alive
 * message, runs on its own thread, and a lost or restored connection switches the tray icon via
 * _uiControl. Server responses are unpacked by type to set the policy, fill the license form or
 * pass messages back to local processes. The constructor must set up the tray, the marshalling
 * control, host details and server settings before the alive timer sends its first message.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using log4net;

using QuadeVex.BravaTia.Client.VO;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Shared.Enums;
using QuadeVex.BravaTia.Shared.HttpLib;
using QuadeVex.BravaTia.Shared.VO;

using Timer = System.Timers.Timer;


namespace QuadeVex.BravaTia.Client
{
    class AgentApplicationContext:ApplicationContext
    {
        /// <summary>
        /// Static, so one lock serializes server-response analysis across every instance of this
        /// context.
        /// </summary>
        static object lockerObject = new object();

        #region Variables
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AgentApplicationContext));

        private IContainer components;

        private NotifyIcon clientNotifyIcon;
        private ContextMenuStrip clientNotifyIconContextMenu;
        private ToolStripMenuItem exitContextMenuItem;
        private ToolStripMenuItem aboutStripMenuItem;
        private ToolStripSeparator ToolStripSeparator1;
        private ToolStripSeparator ToolStripSeparator2;
        private ToolStripMenuItem showContextMenuItem;
        private ToolStripMenuItem licenseStatusContextMenuItem;
        private ToolStripMenuItem configStripMenuItem;

        private Main mainForm;
        private ServerXMLAnalyzer _serverAnalyzer = new ServerXMLAnalyzer();

        private string _serverIP;
        private int _serverPort;
        private bool _serverUseSSL;
        /// <summary>
        /// Starts true to match the green "Status ok" icon set in InitializeContext, so the icon
        /// changes only when a send first fails.
        /// </summary>
        private bool _connectedToserver = true;
        private HostDetails _hostDetails;
        /// <summary>
        /// Receives local messages from other processes; its handler is OnLocalMessageReceive.
        /// </summary>
        private MessageSender _messageSender;

        private bool _isLightVersion;

        private LicenseDataForm _licForm;
        /// <summary>
        /// Set when the balloon closes and cleared when a new balloon is shown, so a click is only
        /// acted on while the latest balloon is still open.
        /// </summary>
        private bool _notifyBalloonWasClosed;

        private Timer _imAliveTimer;

        /// <summary>
        /// Created on the first send and reused for every later one; its OnRequestEnd event
        /// delivers server responses.
        /// </summary>
        private HttpRequestor _requestor;
        private Control _uiControl;
        #endregion

        #region Constructor
        public AgentApplicationContext()
        {
            if (UserAlreadyRunningThis())
            {
                // A second copy under the same user shows this error and ends the process before
                // any tray icon is created.
                MessageBox.Show("BravaTia Agent is already running", "BravaTia Agent fatal error", 
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                Environment.Exit(0);
            }
            InitializeContext();
            // The tray is changed on this (the UI) thread: the sender threads invoke it through this control.
            _uiControl = new Control();
            // BeginInvoke needs a window handle, so the handle is forced now, while still on the
            // thread that owns the tray icon.
            _uiControl.CreateControl();
            _hostDetails = GetLocalHostDetails();

            string _logger_config = QuadeVex.BravaTia.Client.Properties.Settings.Default.logger_config_file;
            // Logging is set up only when a config file path is set, and is watched so edits to
            // the file take effect without a restart.
            if (_logger_config != null)
            {
                string _version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(_logger_config));

                _logger.Info("BravaTia Agent " + _version + " Init");
                _logger.Debug("OS Version: " + Tools.OSVersion());
                _logger.Info("Framework version: " + Environment.Version.ToString());
            }
            
            // Basic init:
            _serverIP = "";
            // Resolved once here; if this leaves _serverIP blank, every send tries again.
            ResolveServerName(QuadeVex.BravaTia.Client.Properties.Settings.Default.server_ip);
            _serverPort = QuadeVex.BravaTia.Client.Properties.Settings.Default.server_port;
            _serverUseSSL = QuadeVex.BravaTia.Client.Properties.Settings.Default.server_secured;

            // Message binding:
            _messageSender = new MessageSender("ULM_AGENT");
            // Local messages are only handled after this binding, which is done before the timer
            // starts sending.
            _messageSender.OnMessageReceive += new OnReceive(OnLocalMessageReceive);

            // Initialize & start 'I'm Alive' timer:
            StartImAliveTimer();
        }

        /// <summary>
        /// This method checks if this user is running more than one ULM process
        /// </summary>
        /// <returns></returns>
        private bool UserAlreadyRunningThis()
        {
            // Counts processes that run this executable under the current user name, including
            // this process itself, so a count above one means another copy is already running.
            int count = 0;
            try
            {
                string currentUser = Environment.UserName;
                string exeName = Process.GetCurrentProcess().ProcessName + ".exe";
                // Backslashes and single quotes are escaped so the name fits inside the quoted WQL
                // string; an executable named Agent gives "... Where Name = 'Agent.exe'".
                string ownerQuery = "Select * From Win32_Process Where Name = '" + exeName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                ManagementObjectSearcher processSearcher = new ManagementObjectSearcher(ownerQuery);
                ManagementObjectCollection processes = processSearcher.Get();
                foreach (ManagementObject process in processes)
                {
                    string processOwner = "";
                    string[] OwnerInfo = { String.Empty };
                    // GetOwner fills the array with the owner's user name; a nonzero return leaves
                    // the owner empty, so that process is not counted.
                    int errorCode = Convert.ToInt32(process.InvokeMethod("GetOwner", OwnerInfo));
                    if (errorCode == 0)
                    {
                        processOwner = OwnerInfo[0];
                    }
                    // Only the user name is compared, not the domain.
                    if (processOwner == currentUser) count++;
                }
            }
            catch (Exception ex)
            {
                // A failed query is logged and the count gathered so far is used, so an error
                // before the loop lets startup go on.
                _logger.Error(ex);
            }
            return (count > 1);
        }

        /// <summary>
        /// This method resolve the server name into an IP address
        /// </summary>
        /// <param name="serverName"></param>
        private void ResolveServerName(string serverName)
        {
            // Once _serverIP holds a non-blank value it is never replaced, so later calls with a
            // new setting have no effect.
            if (_serverIP.Trim() == "")
            {
                // A literal address is used as is; any other name is looked up through
                // Tools.ResolveHostName.
                if (Tools.IsIPAddressFormat(serverName))
                {
                    _serverIP = serverName;
                }
                else
                {
                    _serverIP = Tools.ResolveHostName(serverName);
                }
            } 
        }


        /// <summary>
        /// This method initialize the application icon and context menu items
        /// </summary>
        private void InitializeContext()
        {
            components = new Container();
            // Owned by components, so disposing the container also disposes the tray icon.
            clientNotifyIcon = new NotifyIcon(this.components);
            clientNotifyIconContextMenu = new ContextMenuStrip();
            showContextMenuItem = new ToolStripMenuItem();
            licenseStatusContextMenuItem = new ToolStripMenuItem();
            exitContextMenuItem = new ToolStripMenuItem();
            aboutStripMenuItem = new ToolStripMenuItem();
            configStripMenuItem = new ToolStripMenuItem();

            ToolStripSeparator1 = new ToolStripSeparator();
            ToolStripSeparator2 = new ToolStripSeparator();

            // NotifyIcon
            //
            this.clientNotifyIcon.ContextMenuStrip = this.clientNotifyIconContextMenu;
            this.clientNotifyIcon.DoubleClick += new System.EventHandler(this.clientNotifyIcon_DoubleClick);
            this.clientNotifyIcon.BalloonTipClicked += new System.EventHandler(this.clientNotifyIcon_BalloonTipClicked);
            this.clientNotifyIcon.BalloonTipClosed += new System.EventHandler(this.clientNotifyIcon_BalloonTipClosed);
            this.clientNotifyIcon.Icon = new Icon(typeof(AgentApplicationContext), "Icons.bravatia_green_16a.ico");
            this.clientNotifyIcon.Text = "BravaTia Agent - Status ok";
            this.clientNotifyIcon.Visible = true;

            // clientNotifyIconContextMenu
            //
            this.clientNotifyIconContextMenu.Items.AddRange(new ToolStripItem[] { 
                                                                showContextMenuItem, 
                                                                licenseStatusContextMenuItem, 
                                                                this.ToolStripSeparator1, 
                                                                configStripMenuItem, 
                                                                aboutStripMenuItem, 
                                                                this.ToolStripSeparator2, 
                                                                this.exitContextMenuItem
                                                            });

            // showContextMenuItem
            this.showContextMenuItem.Text = "&Recently Closed Documents";
            // Hidden until a server policy arrives; ApplyAgentPolicy decides the visibility of
            // every item except About.
            this.showContextMenuItem.Visible = false;
            this.showContextMenuItem.Click += new System.EventHandler(this.showContextMenuItem_Click);

            // licenseStatusContextMenuItem
            this.licenseStatusContextMenuItem.Visible = false;
            this.ToolStripSeparator1.Visible = false;
            this.licenseStatusContextMenuItem.Text = "&License Usage Information";
            this.licenseStatusContextMenuItem.Click += new System.EventHandler(this.licenseStatusContextMenuItem_Click);

            // exitContextMenuItem
            //
            this.exitContextMenuItem.Visible = false;
            this.ToolStripSeparator2.Visible = false;
            this.exitContextMenuItem.Text = "&Exit";
            this.exitContextMenuItem.Click += new System.EventHandler(this.exitContextMenuItem_Click);

            // configStripMenuItem
            //
            this.configStripMenuItem.Visible = false;
            this.configStripMenuItem.Text = "&BravaTia Agent Configuration";
            this.configStripMenuItem.Click += new System.EventHandler(this.configStripMenuItem_Click);

            // aboutStripMenuItem
            //
            this.aboutStripMenuItem.Text = "About BravaTia";
            this.aboutStripMenuItem.Click += new System.EventHandler(this.aboutStripMenuItem_Click);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped first so no Elapsed call starts a new send while the rest
                // is torn down.
                if (_imAliveTimer != null)
                {
                    _imAliveTimer.Stop();
                    _imAliveTimer.Close();
                    _imAliveTimer.Dispose();
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }
        }

        private void showContextMenuItem_Click(object sender, System.EventArgs e)
        {
            ShowForm();
        }

        private void licenseStatusContextMenuItem_Click(object sender, System.EventArgs e)
        {
            // Only one license form exists at a time; it is created and wired on first use and
            // dropped when closed.
            if (_licForm == null)
            {
                _licForm = new LicenseDataForm();
                _licForm.RefreshEvent += new RefreshEventHandler(LicenseDataForm_RefreshEvent);
                _licForm.Closed += new EventHandler(LicenseDataForm_Closed);
            }
            if (!_licForm.Visible)
            {
                _licForm.Show();
            }
            else
            {
                _licForm.Activate();
                // An already open form is brought forward and flashed instead of opening a second
                // copy.
                WinAPIs.FlashWindowEx(_licForm);
            }
        }

        private void LicenseDataForm_Closed(object sender, EventArgs e)
        {
            // Clearing the reference lets the next menu click build a new form and tells
            // AnalyzeServerMessage to drop license data.
            _licForm = null;
        }

        /// <summary>
        /// Sends two requests, and the replies come back through AnalyzeServerMessage, which passes
        /// them to the form.
        /// </summary>
        private void LicenseDataForm_RefreshEvent()
        {
            if (_licForm != null)
            {
                _licForm.Cursor = Cursors.WaitCursor;
            }

            string Msg0 = XMLBuilder.BuildGetLicenseServerInfoMessage(_hostDetails);
            // Each send runs on its own thread, so the two requests and their replies may arrive
            // in either order.
            SendMessageToServer(Msg0);

            string Msg = XMLBuilder.BuildGetActiveProductsMessage(_hostDetails);
            SendMessageToServer(Msg);
        }

        private void exitContextMenuItem_Click(object sender, System.EventArgs e)
        {
            this.ExitThread();
        }

        private void aboutStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // Uses the light-version flag from the last applied server policy, or false if no
            // policy has come yet.
            AboutBravaTia ab = new AboutBravaTia(_isLightVersion);
            ab.ShowDialog();
        }

        private void configStripMenuItem_Click(object sender, System.EventArgs e)
        {
            ConfigurationForm cf = new ConfigurationForm();
            cf.ShowDialog();
        }

        private void clientNotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowForm();
        }

        private void clientNotifyIcon_BalloonTipClicked(object sender, System.EventArgs e)
        {
            if (!_notifyBalloonWasClosed)
            {
                // A click that follows a closed balloon is ignored, so the process is reopened
                // only from a live balloon.
                Main.InvokeClosedProcess(Main.RecentlyClosedProjects[ClosedProcess.Indexer - 1]);
            }
        }

        /// <summary>
        /// This method identify that user has closed the Recently Used Applications baloon.
        /// We need this flag because in some cases the BalloonTipClicked event fires also if
        /// the user has pressed the "X" of the baloon.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void clientNotifyIcon_BalloonTipClosed(object sender, System.EventArgs e)
        {
            this._notifyBalloonWasClosed = true;
        }
        #endregion

        private void StartImAliveTimer()
        {
            // The first alive message goes out at once instead of waiting one full interval.
            SendImAliveMessage();
            int sendInterval = Properties.Settings.Default.im_alive_message_interval;
            _logger.Info("Start sending \"I'm Alive\" every " + sendInterval.ToString() + " ms interval");
            // System.Timers.Timer repeats by default and raises Elapsed on thread-pool threads, so
            // each tick sends from a background thread.
            this._imAliveTimer = new Timer();
            this._imAliveTimer.Elapsed += new System.Timers.ElapsedEventHandler(ImAliveTimer_Elapsed);
            // The setting is in milliseconds, as the log line above states.
            this._imAliveTimer.Interval = sendInterval;
            this._imAliveTimer.Start();
        }

        private void ImAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendImAliveMessage();
        }

        private void SendImAliveMessage()
        {
            // Reports the seconds since the user's last input, so the server can tell whether the
            // user is active.
            int secondsFromLastInput = WinAPIs.GetLastInputTime();
            string xml = XMLBuilder.BuildAgentAliveMessage(_hostDetails, secondsFromLastInput);
            this.SendMessageToServer(xml);
        }

        /// <summary>
        /// This method sends a message to a local external process identified by its process id.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="targetProcessID"></param>
        private void SendLocalMessage(string message, int targetProcessID)
        {
            if (_logger.IsInfoEnabled)
            {
                StringBuilder log = new StringBuilder("Sending a local message to process id: ");
                log.Append(targetProcessID.ToString());
                log.Append("\r\n");
                log.Append(message);
                _logger.Info(log.ToString());
            }
            // The target window name is built per process id, e.g. "BRAVATIA_EXT_1234" for process
            // 1234.
            WinAPIs.SendMessageString("BRAVATIA_EXT_" + targetProcessID.ToString(), message);
        }

        /// <summary>
        /// Errors while handling a local message are logged with the message text and not passed on
        /// to the sender.
        /// </summary>
        private void OnLocalMessageReceive(string message)
        {
            try
            {
                AnalyzeLocalMessage(message);
            }
            catch (Exception ex)
            {
                StringBuilder log = new StringBuilder("Could not analyze message:\r\n");
                log.Append(message);
                _logger.Error(log.ToString(),ex);
            }
        }

        private void AnalyzeLocalMessage(string message)
        {
            if (_logger.IsInfoEnabled)
            {
                StringBuilder log = new StringBuilder("Received new local message: ");
                log.Append("\r\n");
                log.Append(message);
                _logger.Info(log.ToString());
            }

            XmlAnalyzer analyzer = new XmlAnalyzer(message);
            MessageTypes messageType = analyzer.TypeOfMessage;

            // Only shutdown notices get local handling; every message type is still forwarded
            // below.
            switch (messageType)
            {
                case MessageTypes.Shutting:
                    ReadShuttingMessage(analyzer);
                    break;
            }

            // Each local message is forwarded with this host's details added; a blank result means
            // there is nothing to send.
            string serverMessage = XMLBuilder.AddClientDetailsToExtMessage(message, _hostDetails);
            if (serverMessage.Trim() != "")
            {
                SendMessageToServer(serverMessage);
            }
        }

        private void ReadShuttingMessage(XmlAnalyzer analyzer)
        {
            ClosedProcess recentProcess = analyzer.GetClosedProcess();
            // Only manual shutdowns are offered for reopening; other reasons are forwarded to the
            // server but skipped here.
            if (recentProcess.ShutdownReason == ShutdownReasons.Manual)
            {
                string balloonTitle;
                string filename = System.IO.Path.GetFileName(recentProcess.ProcessPath);

                balloonTitle = "BravaTia Agent has recently closed " + filename + ".";
                string balloonText = "";
                // The document line is left out when the path is blank or ends in .tmp in any
                // case; a path ending in Report.TMP gives ".tmp" and is left out.
                if (recentProcess.DocumentPath.Trim() != "" && (System.IO.Path.GetExtension(recentProcess.DocumentPath).ToLower() != ".tmp"))
                {
                    balloonText += "Document name: " + recentProcess.DocumentPath + "\r\n";
                }
                balloonText += "Click here to reopen.";

                // Stored by the process ID so the Main form list and a balloon click can reopen
                // it.
                Main.RecentlyClosedProjects.Add(recentProcess.ID, recentProcess);

                if (mainForm != null)
                {
                    mainForm.FillListView();
                }
                
                // Matched on the executable file name, so a policy listing app.exe hides balloons
                // for that program wherever it is installed.
                if (!Main.UnreportedSoftwareList.Contains(filename))
                {
                    this._notifyBalloonWasClosed = false;
                    // Asks for a 100 * 1000 ms balloon, 100 seconds, and clears the closed flag so
                    // a click on this balloon reopens the process.
                    clientNotifyIcon.ShowBalloonTip(100 * 1000, balloonTitle, balloonText, ToolTipIcon.Info);
                }
            }
        }

        private void AnalyzeServerMessage(string message)
        {
           if (_logger.IsInfoEnabled)
           {
               StringBuilder log = new StringBuilder("Received new message from server: ");
               log.Append("\r\n");
               log.Append(message);
               _logger.Info(log.ToString());
           }

           // One response may hold several objects, which are handled in order by their runtime
           // type; types not matched here are ignored.
           ServerXMLAnalyzer analyzer = new ServerXMLAnalyzer();
           List<object> messageObjects = analyzer.ReadMessages(message);
           
           foreach (object obj in messageObjects)
           {
               if (obj is AgentPolicy)
               {
                   ApplyAgentPolicy((AgentPolicy)obj);
               }
               else if (obj is List<LicenseData>)
               {
                   List<LicenseData> licData = (List<LicenseData>)obj;
                   // License data is dropped when the form has been closed, so only the open form
                   // gets it.
                   if (_licForm != null)
                   {
                       _licForm.SetData(licData);
                   }
               }
               else if (obj is ActiveProducts)
               {
                   ActiveProducts activeProds = (ActiveProducts)obj;
                   if (_licForm != null)
                   {
                       _licForm.SetData(activeProds);
                   }
               }
               else if (obj is ProcessMessage)
               {
                   ProcessMessage processMessage = (ProcessMessage)obj;
                   // Server messages for a local process are passed on to that process by its ID.
                   SendLocalMessage(processMessage.Message, processMessage.ProcessID);
               }
           }
        }

        private void ApplyAgentPolicy(AgentPolicy agentPolicy)
        {
            this._isLightVersion = agentPolicy.IsLightVersion;
            Main.UnreportedSoftwareList = agentPolicy.UnreportedSoftwareList;

            bool showRecentlyClosedMenu = !_isLightVersion; 
            this.showContextMenuItem.Visible = showRecentlyClosedMenu;

            // The Exit item shows only to administrators and only when the policy does not hide
            // it; with HideExitOption false and an admin user, Exit and its separator both appear.
            bool showExitMenu = !agentPolicy.HideExitOption && Tools.IsAdmin();
            this.exitContextMenuItem.Visible = showExitMenu;
            this.ToolStripSeparator2.Visible = showExitMenu;

            bool showLicenseQueryMenu = !agentPolicy.HideServerQuery;
            this.licenseStatusContextMenuItem.Visible = showLicenseQueryMenu;

            // Like Exit, the configuration item needs both an admin user and a policy that allows
            // it.
            bool showConfigMenu = !agentPolicy.HideConfig && Tools.IsAdmin();
            this.configStripMenuItem.Visible = showConfigMenu;

            // The first separator follows the first two items: a light version with
            // HideServerQuery true hides both, so the separator is hidden too.
            this.ToolStripSeparator1.Visible = (showRecentlyClosedMenu || showLicenseQueryMenu);
        }

        private HostDetails GetLocalHostDetails()
        {
            //gets hostname & ip:
            try
            {
                string local_host_name = Dns.GetHostName();
                IPHostEntry host = Dns.GetHostEntry(local_host_name);
                IPAddress[] ipa = host.AddressList;
                // Uses the first address the DNS entry lists; an empty list throws and ends up in
                // the catch below.
                string local_ip_address = ipa[0].ToString();

                string user_name = Environment.UserName;
                string ss_id = Process.GetCurrentProcess().SessionId.ToString();

                return new HostDetails(local_host_name, local_ip_address, user_name, ss_id);
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Cannot resolve local host name and IP.", ex);
                }

                // On failure the host details are null, and every message built later gets that
                // null.
                return null;
            }
        }

        private void SendMessageToServer(string message)
        {
            // A new thread per message keeps the UI thread and timer ticks from blocking on the
            // network, at the cost of no guaranteed send order.
            Thread senderThread = new Thread(SendMessageOnSenderThread);
            senderThread.Start(message);
        }

        private void SendMessageOnSenderThread(object messageObj)
        {
            string message = (string)messageObj;
            bool sent = true;
            // Retries resolution on each send in case it left the address blank at startup.
            this.ResolveServerName(Properties.Settings.Default.server_ip);
            if (_logger.IsInfoEnabled)
            {
                StringBuilder logEvent = new StringBuilder("Sending the following message to server: ");
                logEvent.Append(this._serverIP);
                logEvent.Append(" on port: ");
                logEvent.Append(this._serverPort.ToString());
                logEvent.Append(":\r\n");
                logEvent.Append(message);
                _logger.Info(logEvent.ToString());
            }

            if (_requestor == null)
            {
                // Built from the address, port and SSL flag known at that moment and kept for
                // every later send.
                _requestor = new HttpRequestor(this._serverIP, this._serverPort, this._serverUseSSL);
                _requestor.OnRequestEnd += new RequestEndedEventHandler(this.Requestor_OnRequestEnd);
            }
            try
            {
                sent = _requestor.Send(message);
            }
            catch (Exception generalException)
            {
                sent = false;

                if (_logger.IsErrorEnabled)
                {
                    StringBuilder logEvent = new StringBuilder("Cannot send message:\r\n");
                    logEvent.Append(message);
                    logEvent.Append("\r\nServer ");
                    logEvent.Append(this._serverIP);
                    logEvent.Append(" on port ");
                    logEvent.Append(this._serverPort.ToString());
                    _logger.Error(logEvent.ToString(), generalException);
                }
            }

            // The icon changes only when the state flips; starting connected, a first failure
            // turns it to the error icon, further failures change nothing, and the next success
            // turns it green.
            if (sent != this._connectedToserver)
            {
                // Tray changes go through _uiControl so they run on the thread that created the
                // icon; the flag below is updated at once on this thread.
                _uiControl.BeginInvoke((MethodInvoker)delegate
                {
                    if (sent)
                    {
                        this.clientNotifyIcon.Icon = new Icon(typeof(AgentApplicationContext), "Icons.bravatia_green_16a.ico");
                        this.clientNotifyIcon.Text = "BravaTia Agent - Status ok";
                    }
                    else
                    {
                        this.clientNotifyIcon.Icon = new Icon(typeof(AgentApplicationContext), "Icons.bravatia_dis_16d.ico");
                        this.clientNotifyIcon.Text = "BravaTia Agent - Error. Agent can not connect to server";
                    }
                });
                this._connectedToserver = sent;
            }
        }

        /// <summary>
        /// Analyze the web server response
        /// </summary>
        private void Requestor_OnRequestEnd(object sender, string message)
        {
            // Holds the static lock so responses from separate sends are analyzed one at a time.
            lock (lockerObject)
            {
                AnalyzeServerMessage(message);
            }
        }

        private void ShowForm()
        {
            // Only one Main form is kept; a second request brings it forward and flashes it.
            if (mainForm == null)
            {
                mainForm = new Main();
                mainForm.Show();
                // The handler sets mainForm to null on close, so the next request builds a new
                // form.
                mainForm.Closed += new EventHandler(mainForm_Closed);
            }
            else
            {
                mainForm.Activate();
                WinAPIs.FlashWindowEx(mainForm);
            }
        }

        private void mainForm_Closed(object sender, EventArgs e)
        {
            mainForm = null;
        }

        #region Override base class methods
        protected override void ExitThreadCore()
        {
            if (mainForm != null)
            {
                mainForm.Close();
            }

            //disable tray:
            clientNotifyIcon.Visible = false;
            //exit application:
            base.ExitThreadCore();
        }
        #endregion

        private delegate void ShowLicensesFormDelegate(List<LicenseData> licData);
    }
}
