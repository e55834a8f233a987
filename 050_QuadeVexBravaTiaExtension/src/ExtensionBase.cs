/*
 * Tracks how long the host application has been inactive or idle, and reports that with its CPU
 * and IO rates to the receiver named ULM_AGENT on each tick of a timer. The constructor subclasses
 * the host's main window so that activation, focus and WM_COPYDATA messages reach WndProc. WndProc
 * updates the shared deactivation time or hands XML text to AnalyzeLocalMessage, and MessageSender
 * messages take the same route. Configuration messages retune the timer and the busy thresholds,
 * and a SHUTDOWN message is passed to the host. Disposal sends a final shutdown message and
 * restores the original window procedure.
 */
using System;
using System.Linq;
using System.Text;
using QuadeVex.BravaTia.Shared;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using QuadeVex.BravaTia.Shared.Enums;
using QuadeVex.BravaTia.Extension.BravaTia_EventArgs;
using System.Threading;
using System.Diagnostics;
using System.Windows;

namespace QuadeVex.BravaTia.Extension
{
    public class ExtensionBase : IDisposable
    {
        private static log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ExtensionBase));
        private IDralaVan _worker;
        /// <summary>
        /// Static, so every instance in the process serializes SHUTDOWN handling on the same lock.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Holds the moment the window lost activation, or DateTime.MinValue while the application
        /// is active. WndProc, the timer tick and the busy check all write it, and idle time is
        /// measured from it.
        /// </summary>
        private DateTime _deactivatedTime;
        /// <summary>
        /// Stays null until the host accepts a SHUTDOWN; Dispose reports it.
        /// </summary>
        private String _docPath;
        private String _currentProcessName;
        /// <summary>
        /// Static: holds the window procedure that the hook replaced, and IntPtr.Zero means no hook
        /// is installed in this process, so only the first instance can hook a window.
        /// </summary>
        private static IntPtr oldWndProc = IntPtr.Zero;
        /// <summary>
        /// Stays UNKNOWN until a SHUTDOWN is accepted, then becomes APPLICATION_CLOSING; it is sent
        /// in the final shutdown message.
        /// </summary>
        private ShutdownReasons _shutdownReason;
        private System.Timers.Timer _cycleTimer;
        private MessageSender _messageSender;
        private IntPtr _mainWindowHandle = IntPtr.Zero;
        private bool _isDisposed;

        private PerformanceCounter _pcProcessCPU, _pcProcessIO;
        /// <summary>
        /// Busy thresholds compared against the counters each cycle; they start at 2 and are
        /// replaced by configuration messages.
        /// </summary>
        private int _defaultCpuRate, _defaultIORate;
        /// <summary>
        /// False when counter creation failed; cycles then report 0 for both counters, which never
        /// exceeds the default thresholds.
        /// </summary>
        private bool _hasPerfCountersPermission;

        public ExtensionBase(IDralaVan worker)
        {
            
            // Registry.GetValue returns the built-in fallback when the value is missing, but null
            // when the key itself is missing. Convert.ToString turns null into an empty string, so
            // configuration and the version log are then skipped.
            String logConfigFile = Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\QuadeVex\BravaTia", "logger_config_path", @"C:\Dev\ULM_ArcGIS_Extension\ULM_ArcGIS_Extension\config\log4netConfig.xml"));
            if (!String.IsNullOrEmpty(logConfigFile))
            {
                String version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(logConfigFile));
                _logger.Info("BravaTia Extension " + version + " Init");
            }
            this._worker = worker;
            // The lower-cased name is used only in log text.
            this._currentProcessName = Process.GetCurrentProcess().ProcessName.ToLower();
            this._mainWindowHandle = this._worker.MainWindowHandler;
            _cycleTimer = null;
            _deactivatedTime = DateTime.MinValue;
            _shutdownReason = ShutdownReasons.UNKNOWN;
            _defaultCpuRate = 2;
            _defaultIORate = 2;
            
            InitPerformanceCounters();

            // The sender's name includes the process id, so each host process gets its own name;
            // its messages arrive through OnLocalMessageReceive.
            _messageSender = new MessageSender("BRAVATIA_EXT_" + Process.GetCurrentProcess().Id.ToString());
            _messageSender.OnMessageReceive += OnLocalMessageReceive;

            // The 5000 ms timer starts only when this instance installed the hook. If another
            // instance already holds it, HookWndProc returns -1, and no reports are sent until a
            // configuration message sets a cycle time.
            int result = HookWndProc(this._mainWindowHandle);
            if (result != -1)
            {
                SetCycleTime(5000);
            }
        }

        private void InitPerformanceCounters()
        {
            try
            {
                String processName = Process.GetCurrentProcess().ProcessName;
                // Counters are keyed by the process name; creation throws without permission,
                // which is caught and turns counter reading off for this object's lifetime.
                _pcProcessCPU = new PerformanceCounter("Process", "% Processor Time", processName);
                _pcProcessIO = new PerformanceCounter("Process", "IO Data Operations/sec", processName);
                _hasPerfCountersPermission = true;
            }
            catch (Exception e)
            {
                _hasPerfCountersPermission = false;
                _logger.Error("Performance counter could not be initialized. Add BravaTia Agent users to \"Performance Monitor Users\" group.", e);
            }
        }

        /// <summary>
        /// Finalizes an instance of the ExtensionBase class.
        /// </summary>
        ~ExtensionBase()
        {
            // Runs only if Dispose was not called, because IDisposable.Dispose suppresses
            // finalization; it still sends the shutdown message and unhooks.
            this.Dispose(false);
        }

        /// <summary>
        /// Runs on a timer thread each cycle. If no deactivation is being counted but another
        /// window is in the foreground, counting starts now, so it also starts when focus moved
        /// without a deactivation message reaching WndProc. A report is then sent.
        /// </summary>
        private void CycleTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_deactivatedTime == DateTime.MinValue)
            {
                int foregroundWindow = WinAPIs.GetForegroundWindow().ToInt32();
                int mainWindow = _mainWindowHandle.ToInt32();
                if (foregroundWindow != mainWindow)
                {
                    _logger.Info(_currentProcessName + " is not active. Starting to count now...");
                    _deactivatedTime = DateTime.Now;
                }
            }
            SendCycleInfoToLMUClient();
        }

        /// <summary>
        /// Entry point for MessageSender messages; any exception from parsing or handling is logged
        /// with the raw message instead of propagating.
        /// </summary>
        private void OnLocalMessageReceive(String message)
        {
            try
            {
                AnalyzeLocalMessage(message);
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder("Could not analyze message:\r\n");
                sb.Append(message);
                _logger.Error(sb.ToString(), e);
            }
        }

        /// <summary>
        /// Reports zero idle time when the process is busy; otherwise it reports the larger of the
        /// time since deactivation and the workstation input idle time. With thresholds of 2, a CPU
        /// value of 3.5 is busy: a running count restarts from now and 0 is sent. CPU 1, IO 0,
        /// deactivation 30 s ago and last input 45 s ago sends 45.
        /// </summary>
        private void SendCycleInfoToLMUClient()
        {
            float cpuCounter = 0, ioCounter = 0;
                        
            if (_hasPerfCountersPermission)
            {
                // The first NextValue on a rate counter returns 0, so the first cycle reads both
                // counters as 0.
                cpuCounter = _pcProcessCPU.NextValue();
                ioCounter = _pcProcessIO.NextValue();                
                _logger.Info("Cpu% " + cpuCounter + " IO " + ioCounter);
            }

            double timeInSeconds = 0;
            if (cpuCounter > _defaultCpuRate || ioCounter > _defaultIORate)
            {
                _logger.Info("Application is busy - Idle time will be nulled");
                // Restarting the count instead of clearing it keeps the window marked inactive
                // while its idle time starts over.
                if (_deactivatedTime != DateTime.MinValue)
                {
                    _deactivatedTime = DateTime.Now;
                }
            }
            else
            {
                if (_deactivatedTime != DateTime.MinValue)
                {
                    TimeSpan idleTime = DateTime.Now.Subtract(_deactivatedTime);                    
                    timeInSeconds = idleTime.TotalSeconds;                    
                }

                // The value is compared as seconds and wins only when it exceeds the deactivation
                // time, so input idleness is reported even while the window is active.
                int idleTimeInSeconds = WinAPIs.GetLastInputTime();
                if (idleTimeInSeconds > timeInSeconds)
                {
                    _logger.Info("Workstation is idle " + idleTimeInSeconds + " seconds");
                    timeInSeconds = idleTimeInSeconds;
                }
            }

            String message = XMLBuilder.BuildCycleInfoMessage(this._worker.ProductsList, timeInSeconds, cpuCounter, ioCounter);
            _logger.Info("Sending cycle info:\r\n" + message);
            WinAPIs.SendMessageString("ULM_AGENT", message);
        }
        #region hook

        private const int GWL_WNDPROC = -4;
        private const uint WM_SETFOCUS = 0x0007;
        private const uint WM_ACTIVATEAPP = 0x001C;
        private const uint WM_COPYDATA = 0x004A;

        /// <summary>
        /// Static so that the delegate stays reachable as long as native code may call the function
        /// pointer made from it.
        /// </summary>
        private static WinAPIs.WndProcDelegate newWndProc;
        /// <summary>
        /// Replaces the window procedure of windowHandle with WndProc and keeps the old one for
        /// chaining; it returns -1 without touching the window when a hook is already installed in
        /// the process.
        /// </summary>
        private int HookWndProc(IntPtr windowHandle)
        {
            int result = -1;
            if (oldWndProc == IntPtr.Zero)
            {
                newWndProc = WndProc;
                oldWndProc = WinAPIs.GetWindowLong(windowHandle, GWL_WNDPROC);
                result = WinAPIs.SetWindowLong(windowHandle, GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(newWndProc));
            }
            return result;
        }

        

        /// <summary>
        /// Restores the saved procedure and clears oldWndProc so that a later instance can hook
        /// again; it returns -1 when nothing is hooked.
        /// </summary>
        private int UnHookWndProc(IntPtr windowHandle)
        {
            int result = -1;
            if (oldWndProc != IntPtr.Zero)
            {
                result = WinAPIs.SetWindowLong(windowHandle, GWL_WNDPROC, oldWndProc);
                oldWndProc = IntPtr.Zero;
            }
            return result;
        }

        /// <summary>
        /// Every message, handled or not, is passed on to the original procedure. WM_ACTIVATEAPP
        /// with wParam 0 starts the deactivation count, WM_SETFOCUS clears it, and WM_COPYDATA
        /// carries XML text to AnalyzeLocalMessage.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_ACTIVATEAPP)
            {
                if (wParam.ToInt32() == 0)  //application has been disactivated
                {                    
                    _logger.Info("Application disactivated");
                    _deactivatedTime = DateTime.Now;
                }                
            }
            else if (msg == WM_SETFOCUS)
            {
                _logger.Info("Application focused");
                _deactivatedTime = DateTime.MinValue;
            }
            else if (msg == WM_COPYDATA)
            {
                String message = WinAPIs.GetMessageString(lParam);
                AnalyzeLocalMessage(message);
            }
            return WinAPIs.CallWindowProc(oldWndProc, this._mainWindowHandle, msg, wParam, lParam);
        }
        #endregion

        /// <summary>
        /// Dispatches on the type found by XmlAnalyzer; UNKNOWN and all other types fall through
        /// the switch and are ignored.
        /// </summary>
        private void AnalyzeLocalMessage(String message)
        {
            if (_logger.IsInfoEnabled)
            {
                StringBuilder sb = new StringBuilder("Received new message ");
                sb.Append("\r\n");
                sb.Append(message);
                _logger.Info(sb.ToString());
            }
            
            XmlAnalyzer analyzer = new XmlAnalyzer(message);
            switch (analyzer.TypeOfMessage)
            {
                case MessageTypes.GET_CONFIGURATION:
                    // A missing or repeated cycletime param yields -1 and leaves the timer
                    // unchanged.
                    int cycleTime = analyzer.GetCycleTime();
                    if (cycleTime != -1)
                    {
                        SetCycleTime(cycleTime);
                    }
                    else
                    {
                        _logger.Error("Could not read cycle time form the message");
                    }
                    _defaultIORate = analyzer.GetIORate();
                    _defaultCpuRate = analyzer.GetCpuRate();
                    break;

                case MessageTypes.SHUTDOWN:
                    // The host decides whether to shut down; only when it returns true are the
                    // reason and the current document path recorded for the final message in
                    // Dispose.
                    lock (locker)
                    {
                        ShutdownEventArgs args = analyzer.GetShutdownEventArgs();
                        if (_worker.ShutDown(args))
                        {
                            _shutdownReason = ShutdownReasons.APPLICATION_CLOSING;
                            _docPath = this._worker.DocumentPath;
                        }
                        
                    }
                    break;
            }
        }

        /// <summary>
        /// The interval is in milliseconds. An existing timer is stopped before the change so that
        /// its countdown restarts from the new value; otherwise a new timer is created and wired to
        /// CycleTimer_Elapsed.
        /// </summary>
        private void SetCycleTime(int cycleTime)
        {
            if (_cycleTimer != null)
            {
                if (_logger.IsInfoEnabled)
                {
                    StringBuilder sb = new StringBuilder("Updating cycle time to: ");
                    sb.Append(cycleTime);
                    sb.Append(" ms");
                    _logger.Info(sb.ToString());
                }
                _cycleTimer.Stop();
                _cycleTimer.Interval = cycleTime;
                _cycleTimer.Start();
            }
            else
            {
                if (_logger.IsInfoEnabled)
                {
                    StringBuilder sb = new StringBuilder("Initializing cycle time to: ");
                    sb.Append(cycleTime);
                    sb.Append(" ms");
                    _logger.Info(sb.ToString());
                }

                _cycleTimer = new System.Timers.Timer(cycleTime);
                _cycleTimer.Elapsed += CycleTimer_Elapsed;
                _cycleTimer.Start();
            }
        }
        #region IDisposable Members

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        void IDisposable.Dispose()
        {
            this.Dispose(true);            
            // Take yourself off the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time.            
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this._isDisposed)
            {
                // Sent on the first disposal by either path, with the executable path, the
                // recorded document path and the reason; these are null and UNKNOWN when no
                // SHUTDOWN was accepted.
                String path = Application.ExecutablePath;
                String message = XMLBuilder.BuildShutdownMessage(this._docPath, this._shutdownReason, path);
                WinAPIs.SendMessageString("ULM_AGENT", message);
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // The timer is a managed object, so it is stopped and released only on
                    // explicit disposal.
                    if (_cycleTimer != null) { _cycleTimer.Stop(); _cycleTimer.Dispose(); }
                }
                // Runs in both paths so that the window returns to its original procedure.
                UnHookWndProc(_mainWindowHandle);
            }
            // Set outside the check, so later calls do nothing.
            _isDisposed = true;
        }


        #endregion
    }
}
