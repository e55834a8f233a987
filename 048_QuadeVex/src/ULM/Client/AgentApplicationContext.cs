/*
 * Runs the agent as a tray-only application context that relays XML messages between a remote
 * server and local processes. The constructor builds the tray icon, looks up the local host,
 * resolves the server, listens on a TCP port, subscribes to local messages and starts the
 * heartbeat, in that order. The heartbeat sends at once, so host details and server address must
 * already be set. Server messages go to one local process picked by TARGET process_id. Local
 * messages get host details stamped in and go to the server. Closed-process notices are also
 * stored in Main's static dictionary, which the balloon and the Main window read.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net;
using System.Windows.Forms;

using System.IO;
using log4net;
using log4net.Config;

using QuadeVex.ULM.Client.Properties;
using QuadeVex.ULM.Client.VO;

using QuadeVex.ULM.Shared;
using QuadeVex.ULM.Shared.TcpLib;

using QuadeVex.ULM.Shared.Enums;

namespace QuadeVex.ULM.Client
{

    //--------------------------------------------------------------------
    class AgentApplicationContext : ApplicationContext
    {
        //-----------------------------------------------------
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AgentApplicationContext));
        //-----------------------------------------------------

        //-----------------------------------------------------
        private System.ComponentModel.IContainer components;
        private NotifyIcon clientNotifyIcon;
        
        private ContextMenuStrip clientNotifyIconContextMenu;
        private ToolStripMenuItem exitContextMenuItem;
        private ToolStripMenuItem aboutStripMenuItem;
        private ToolStripSeparator ToolStripSeparator1;
        private ToolStripMenuItem showContextMenuItem;
        //-----------------------------------------------------

        //-----------------------------------------------------
        private Main mainForm;

        /// <summary>
        /// Resolved server address, used as a cache: ResolveServerName only fills it while it is
        /// blank, so the name lookup runs once and later sends reuse the result.
        /// </summary>
        private string _serverIP;
        /// <summary>
        /// Remote port that SendMessageToServer connects to for every outgoing message.
        /// </summary>
        private int _serverPort;
        /// <summary>
        /// Local port the TcpServer listens on; it is also reported to the server in each alive
        /// message as the listenport parameter.
        /// </summary>
        private int _port;
        /// <summary>
        /// Listen backlog handed to TcpServer.Listen.
        /// </summary>
        private int _numberOfConnections;

        /// <summary>
        /// Local host name and first address, stamped into every outgoing message; null if the
        /// lookup in GetLocalHostNameAndIP failed.
        /// </summary>
        HostDetails _hostDetails;

        TcpServer _tcpServer;
        /// <summary>
        /// Receives messages from local processes under the name ULM_AGENT and raises
        /// OnMessageReceive for each one.
        /// </summary>
        MessageSender _messageSender;

        /// <summary>
        /// Becomes true once the current balloon tip closes, so a later click does nothing;
        /// ReadShuttingMessage resets it to false each time it shows a new balloon.
        /// </summary>
        bool _notifyBalloonWasClosed;
        //-----------------------------------------------------

        //-----------------------------------------------------
        System.Timers.Timer _imAliveTimer;
        //-----------------------------------------------------

        //-----------------------------------------------------
        public AgentApplicationContext()
        {
            // Tray icon and menu are built first, so the icon is visible before any network work
            // starts.
            InitializeContext();

            // Host details must exist before StartImAliveTimer runs, because the first alive
            // message is built immediately from them.
            _hostDetails = GetLocalHostNameAndIP();

            string configFile = Settings.Default.logger_config_file;
            if (configFile != null)
            {
                // log4net watches the configured file, so edits to it take effect while the agent
                // is running.
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
                _logger.Info("BravaTia Agent Init");
            }

            // Blank the cache first, because ResolveServerName only resolves while the address is
            // blank.
            _serverIP = "";
            ResolveServerName(Settings.Default.server_ip);

            _serverPort = Settings.Default.server_port;
            _port = Settings.Default.port;
            _numberOfConnections = Settings.Default.noOfQueuedTcpConnectios;

            // A SocketException from Listen, such as the port already being held by another
            // process, is fatal: the user gets a message box and the process exits with code 0.
            try
            {
                _tcpServer = new TcpServer();
                _tcpServer.Listen(_port, _numberOfConnections);
                // Each message the listener receives is logged and then routed to a single local
                // process by AnalyzeServerMessage.
                _tcpServer.OnDataReceived += new DataReceivedEventHandler(AgentTcpServer_OnDataReceived);
            }
            catch (System.Net.Sockets.SocketException se)
            {
                StringBuilder msg = new StringBuilder("BravaTia Agent encountered a problem: \r\n");
                msg.Append(se.Message);
                msg.Append("\r\nEither port ");
                msg.Append(_port.ToString());
                msg.Append(" is in use by another process, or BravaTia Agent is already running.\r\n\r\n");
                msg.Append("BravaTia Agent can not continue loading. Ask your system administrator.");
                MessageBox.Show(
                    msg.ToString(),
                    "BravaTia Agent fatal error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Environment.Exit(0);
            }

            _messageSender = new MessageSender("ULM_AGENT");
            // Local messages arrive through OnLocalMessageReceive, which logs any failure during
            // analysis and does not pass it on.
            _messageSender.OnMessageReceive += new OnReceive(OnLocalMessageReceive);

            // Last step: one alive message is sent right away, then repeated on a timer.
            StartImAliveTimer();
        }

        private void ResolveServerName(string serverName)
        {
            if (_serverIP.Trim() == "")
            {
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

        //-----------------------------------------------------

        //-----------------------------------------------------
        void InitializeContext()
        {
            // The NotifyIcon is created inside this container, so disposing the container in
            // Dispose also disposes the tray icon.
            components = new System.ComponentModel.Container();
            clientNotifyIcon = new NotifyIcon(components);
            
            clientNotifyIconContextMenu = new System.Windows.Forms.ContextMenuStrip();
            showContextMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            
            exitContextMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            aboutStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ToolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();

            //
            // clientNotifyIcon
            //
            clientNotifyIcon.ContextMenuStrip = this.clientNotifyIconContextMenu;
            // Double-click opens the recently closed documents window, or focuses it if it is
            // already open, the same as the first menu item.
            clientNotifyIcon.DoubleClick += new System.EventHandler(this.clientNotifyIcon_DoubleClick);
            // Clicking the balloon relaunches the newest recorded closed process; closing the
            // balloon disables that until ReadShuttingMessage shows a new one.
            clientNotifyIcon.BalloonTipClicked += new System.EventHandler(this.clientNotifyIcon_BalloonTipClicked);
            clientNotifyIcon.BalloonTipClosed += new System.EventHandler(this.clientNotifyIcon_BalloonTipClosed);
            // Icon is read from an embedded resource looked up relative to this type's namespace.
            clientNotifyIcon.Icon = new System.Drawing.Icon(typeof(AgentApplicationContext), "Icons.LMC_Notifycation.ico");
            clientNotifyIcon.Text = "BravaTia Agent";
            clientNotifyIcon.Visible = true;
            //
            // clientNotifyIconContextMenu
            //
            this.clientNotifyIconContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showContextMenuItem,   
            this.ToolStripSeparator1,
            this.aboutStripMenuItem});

            //
            // showContextMenuItem
            //
            showContextMenuItem.Text = "&Recently closed documents";
            showContextMenuItem.Click += new System.EventHandler(this.showContextMenuItem_Click);
            
            //
            // exitContextMenuItem
            //
            exitContextMenuItem.Text = "&Exit";
            exitContextMenuItem.Click += new System.EventHandler(this.exitContextMenuItem_Click);
            
            //
            // aboutStripMenuItem
            //
            aboutStripMenuItem.Text = "About BravaTia";
            aboutStripMenuItem.Click += new System.EventHandler(this.aboutStripMenuItem_Click);
            
        }

        //-----------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup only: the heartbeat timer is stopped first so no further Elapsed
            // events start a send, then the container disposes the tray icon.
            if (disposing)
            {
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
        //-----------------------------------------------------

        //-----------------------------------------------------
        void showContextMenuItem_Click(object sender, EventArgs e)
        {
            ShowForm();
        }

        //-----------------------------------------------------
        void exitContextMenuItem_Click(object sender, EventArgs e)
        {
            ExitThread();
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void aboutStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBravaTia frm = new AboutBravaTia();
            frm.ShowDialog();
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void clientNotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowForm();
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void clientNotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (!_notifyBalloonWasClosed)
            {
                // ClosedProcess.Indexer is the ID the next record will get, so Indexer - 1 is the
                // newest one; after records 0, 1 and 2, Indexer is 3 and the lookup uses key 2.
                Main.InvokeClosedProcess(Main.RecentlyClosedProjects[ClosedProcess.Indexer - 1]);
            }
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void clientNotifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            
            _notifyBalloonWasClosed = true;
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void AgentTcpServer_OnDataReceived(object sender, string message)
        {
            _logger.Info("Message received from server: " + message);
            // The message is passed on unchanged; AnalyzeServerMessage only reads its TARGET
            // element to choose the receiver.
            AnalyzeServerMessage(message);
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void StartImAliveTimer()
        {
            // The first message goes out immediately, so the server hears from the agent without
            // waiting a full interval.
            SendImAliveMessage();

            // Interval in milliseconds; with 60000 the alive message repeats once a minute.
            int imAliveTimerInterval = Settings.Default.im_alive_message_interval;
            _logger.Info("Start sending \"I'm Alive\" every " + imAliveTimerInterval.ToString() + " ms interval");

            _imAliveTimer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so each timed send runs
            // off the UI thread.
            _imAliveTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.ImAliveTimer_Elapsed);
            _imAliveTimer.Interval = imAliveTimerInterval;
            _imAliveTimer.Start();
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void ImAliveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SendImAliveMessage();
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        private void SendImAliveMessage()
        {
            // The idle time from WinAPIs.GetLastInputTime is sent as is in the useridletime
            // parameter.
            int userIdleTime = WinAPIs.GetLastInputTime();
            string imAliveMessage = XMLBuilder.BuildAgentAliveMessage(_hostDetails, _port, userIdleTime);
            SendMessageToServer(imAliveMessage);
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void SendLocalMessage(string message, int targetProcessID)
        {
            if (_logger.IsInfoEnabled)
            {
                StringBuilder msg = new StringBuilder("Sending a local message to process id: ");
                msg.Append(targetProcessID.ToString());
                msg.Append("\r\n");
                msg.Append(message);
                _logger.Info(msg.ToString());
            }

            // The receiver is addressed by a name built from the process ID: process 4120 gives
            // BRAVATIA_EXT_4120. The message text is passed through unchanged.
            WinAPIs.SendMessageString("BRAVATIA_EXT_" + targetProcessID, message);
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void OnLocalMessageReceive(string message)
        {
            try
            {
                // Exceptions from parsing or forwarding are logged together with the raw message
                // and are not propagated back into the MessageSender event.
                AnalyzeLocalMessage(message);
            }
            catch (Exception e)
            {
                StringBuilder msg = new StringBuilder("Could not analyze message:\r\n");
                msg.Append(message);
                _logger.Error(msg.ToString(), e);
            }
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void AnalyzeLocalMessage(string message)
        {
            if (_logger.IsInfoEnabled)
            {
                StringBuilder msg = new StringBuilder("Received new local message: ");
                msg.Append("\r\n");
                msg.Append(message);
                _logger.Info(msg.ToString());
            }

            // A message that fails to parse gets type Unknown, so it skips the closed-process step
            // below but still reaches the forwarding step.
            XmlAnalyzer analyzer = new XmlAnalyzer(message);
            MessageTypes typeOfMessage = analyzer.TypeOfMessage;

            // Closed-process notices are recorded and announced locally first, then forwarded to
            // the server like any other local message.
            if (typeOfMessage == MessageTypes.RecentlyClosedProcess)
            {
                ReadShuttingMessage(analyzer);
            }

            // Adds hostip and hostname to the message's single SENDER element. An empty result
            // means the text was not XML or lacked exactly one SENDER, and then nothing is sent.
            string builtMessage = XMLBuilder.AddClientDetailsToExtMessage(message, _hostDetails);
            if (builtMessage.Trim() != "")
            {
                SendMessageToServer(builtMessage);
            }
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        // Set notify icon event
        private void ReadShuttingMessage(XmlAnalyzer analyzer)
        {
            // The result is non-null here, because this method is only called for
            // RecentlyClosedProcess messages, the one type GetClosedProcess builds a record for.
            ClosedProcess cp = analyzer.GetClosedProcess();

            // Show a Notify when the process is closed by the normal/user methods
            if (cp.ShutdownReason == ShutdownReasons.NormalClose)
            {
                // Keeps the text after the last backslash: C:\Apps\edit.exe gives edit.exe. With
                // no backslash, LastIndexOf returns -1, the start index becomes 0 and the whole
                // path is kept.
                string app = cp.ProcessPath.Substring(cp.ProcessPath.LastIndexOf("\\") + 1);
                string msgTitle = "BravaTia agent has recently closed " + app + ".";
                string msgText = "";
                // The document line is left out when the path is blank or ends in .tmp in any
                // letter case; Main.InvokeClosedProcess applies the same test before passing a
                // document.
                if (cp.DocumentPath.Trim() != "" && Path.GetExtension(cp.DocumentPath).ToLower() != ".tmp")
                {
                    msgText += "Document name: " + cp.DocumentPath +"\r\n";
                }
                msgText += "Click here to reopen.";
                

                // Keyed by the record's ID from ClosedProcess's counter; this is the shared
                // dictionary that the Main window lists and the balloon click reads.
                Main.RecentlyClosedProjects.Add(cp.ID, cp);

                // An open window is refreshed so the new entry appears at once; a window created
                // later fills its list in its constructor.
                if (mainForm != null)
                {
                    mainForm.FillListView();
                }
                // Re-arm the click handler for the balloon about to be shown.
                _notifyBalloonWasClosed = false;
                // The timeout argument is in milliseconds.
                clientNotifyIcon.ShowBalloonTip(100000, msgTitle, msgText, ToolTipIcon.Info);

            }
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void AnalyzeServerMessage(string message)
        {
            if (_logger.IsInfoEnabled)
            {
                StringBuilder msg = new StringBuilder("Received new message from server: ");
                msg.Append("\r\n");
                msg.Append(message);
                _logger.Info(msg.ToString());
            }

            // If the message is not XML or lacks exactly one TARGET element, the ID is -1, and it
            // is still used to build the receiver name.
            XmlAnalyzer analyzer = new XmlAnalyzer(message);
            int targetID = analyzer.GetTargetProcessID();
            SendLocalMessage(message, targetID);
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        // Get the local host name and ip and pass it to every message sent to server
        HostDetails GetLocalHostNameAndIP()
        {
            try
            {
                string strHostName = Dns.GetHostName();

                IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
                IPAddress[] addr = ipEntry.AddressList;
                // Only the first entry of AddressList is used, whatever its address family.
                string hostip = addr[0].ToString();

                return new HostDetails(strHostName, hostip);
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("Cannot resolve local host name and IP.", e);
                }

                // Null is returned after logging instead of rethrowing, so the constructor carries
                // on.
                return null;
            }
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        void SendMessageToServer(string message)
        {
            // Resolution is tried again on each send while the cached address is still blank.
            ResolveServerName(Settings.Default.server_ip);

            if (_logger.IsInfoEnabled)
            {
                StringBuilder msg = new StringBuilder("Sending the following message to server ");
                msg.Append(_serverIP);
                msg.Append(" on port ");
                msg.Append(_serverPort.ToString());
                msg.Append(":\r\n");
                msg.Append(message);
                _logger.Info(msg.ToString());
            }

            // Sends the message to the server.
            TcpClient client = new TcpClient();
            // A new connection is opened for each message and closed after the send, so no
            // connection state is kept between messages.
            client.Connect(_serverIP, _serverPort);

            if (client.Connected())
            {
                try
                {
                    // Send errors are logged and swallowed; the connection is still closed below.
                    client.Send(message);
                }
                catch (Exception e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        StringBuilder msg = new StringBuilder("Cannot send message:\r\n");
                        msg.Append(message);
                        msg.Append("\r\nServer ");
                        msg.Append(_serverIP);
                        msg.Append(" on port ");
                        msg.Append(_serverPort.ToString());
                        _logger.Error(msg.ToString(), e);
                    }
                }

                client.Disconnect();
            }
            else if (_logger.IsErrorEnabled)
            {
                // Reached only when the connection did not come up and error logging is enabled.
                StringBuilder msg = new StringBuilder("Unable to connect to server ");
                msg.Append(_serverIP);
                msg.Append(" on port ");
                msg.Append(_serverPort.ToString());
                _logger.Error(msg.ToString());
            }
        }
        //-----------------------------------------------------
        
        //-----------------------------------------------------
        void ShowForm()
        {
            // At most one Main window exists at a time; a second request only brings the existing
            // window to the front.
            if (mainForm == null)
            {
                mainForm = new Main();
                mainForm.Show();
                // Clearing the field on close lets the next request build a fresh window.
                mainForm.Closed += new EventHandler(mainForm_Closed);
            }
            else
            {
                mainForm.Activate();
            }
        }

        void mainForm_Closed(object sender, EventArgs e)
        {
            mainForm = null;
        }

        protected override void ExitThreadCore()
        {
            if (mainForm != null)
            {
                // The window is closed before the base call ends this context's message loop.
                mainForm.Close();
            }
            base.ExitThreadCore();
        }
  
        //-----------------------------------------------------
    }
    //--------------------------------------------------------------------

}
