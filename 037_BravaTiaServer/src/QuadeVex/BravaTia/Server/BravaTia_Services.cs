/*
 * Hosts the server as a Windows service. The constructor reads the demo flag and the log config
 * path from settings, sets up log4net when a path is given, and logs a light or full start line
 * with the assembly version. OnStart starts the license reader timer, the UI listener and the
 * agent listener, each on its own thread. OnStop aborts whichever of those threads exist. The
 * static lock object, refresh flag and reset event are shared by all threads of the process.
 */
using System.IO;
using System.ServiceProcess;
using System.Threading;
using QuadeVex.BravaTia.Server.Logic;
using QuadeVex.BravaTia.Shared;
using log4net.Config;
using System.Reflection;
using log4net;

namespace QuadeVex.BravaTia.Server {
    public class BravaTia_Services : ServiceBase {

        private System.ComponentModel.IContainer components;
        private static readonly ILog _logger = LogManager.GetLogger(typeof (BravaTia_Services));
        private bool _isDemoVersion;
        private Thread _lmHandlerThread;
        private Thread _uiListenerThread;
        private Thread _agentListenerThread;
        public static object lockerObject = new object();
        internal static bool refreshRequested = false;
        /// <summary>
        /// Created unsignaled, so anything waiting on it blocks until some code calls Set.
        /// </summary>
        static internal ManualResetEvent syncEvent = new ManualResetEvent(false);

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        public BravaTia_Services() {
            _isDemoVersion = Properties.Settings.Default.bravatia_demo_version;
            string logConfFilePath = Properties.Settings.Default.logger_config_file;

            // With an empty setting no log configuration is loaded and no start line is written.
            if (!string.IsNullOrEmpty(logConfFilePath)) {
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // ConfigureAndWatch reloads the log configuration whenever the file changes, so
                // logging can be changed while the service runs.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(logConfFilePath));
                if (_isDemoVersion) {
                    _logger.Info("BravaTia Server Light Version " + version + " Init");                    
                } else {
                    _logger.Info("BravaTia Server Full Version " + version + " Init"); 
                }
            }
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            _logger.Info("Service OnStart");

            LMsCycler license_mgr_cycler = new LMsCycler();
            // Each worker gets a dedicated thread so that OnStart returns at once instead of
            // blocking the service controller on a long-running loop.
            _lmHandlerThread = new Thread(license_mgr_cycler.StartLMReaderTimer);
            _lmHandlerThread.Start();

            UIListener ui_listener = new UIListener();
            _uiListenerThread = new Thread(ui_listener.Start);
            _uiListenerThread.Start();

            AgentsListener agent_listener = new AgentsListener();
            _agentListenerThread = new Thread(agent_listener.Start);
            _agentListenerThread.Start();
        }

        protected override void OnStop() {
            // The null checks cover a stop that arrives before OnStart has created the threads.
            // The threads are aborted in this order: UI listener, agent listener, then license
            // reader.
            if (_uiListenerThread != null) {
                _uiListenerThread.Abort();
            }
            if (_agentListenerThread != null) {
                _agentListenerThread.Abort();
            }
            if (_lmHandlerThread != null) {
                _lmHandlerThread.Abort();
            }
        }
    }
}
