/*
 * Sets up what the extension process needs outside itself: a private Xvfb display, a file-based
 * registry with a log configuration in a new temp folder, and an agent window thread that records
 * each received message with its arrival time. Start launches ArcMap under mono with the extension
 * loaded. It returns a Host once the process prints a line starting with READY. Host.Next calls
 * Desktop.Next, which scans the shared message list from a position the caller holds and waits on
 * the list's monitor; Receive pulses that monitor on every new message. Dispose ends the agent
 * thread's message loop and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Shared.Enums;

namespace ArcMap.Tests
{
    /// <summary>
    /// The desktop the extension runs on: a private X display (Xvfb), the machine registry in a temp folder
    /// (Mono's file registry, MONO_REGISTRY_PATH) and the agent's ULM_AGENT window, which keeps every message.
    /// </summary>
    public sealed class Desktop : IDisposable
    {
        /// <summary>
        /// Runs the agent window's message loop; as a background thread it cannot keep the test
        /// process alive.
        /// </summary>
        private readonly Thread _agentThread;
        /// <summary>
        /// Every message from every process, in arrival order with its receive time; it is locked
        /// on itself and also serves as the monitor for waits.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, XmlDocument>> _messages = new List<KeyValuePair<DateTime, XmlDocument>>();
        /// <summary>
        /// Created on the agent thread, so BeginInvoke can run code there; Dispose uses it to end
        /// that thread's loop.
        /// </summary>
        private Control _agentThreadInvoker;

        public Desktop()
        {
            // A new folder for each fixture; it holds the registry, the log configuration, the log
            // and the test documents.
            Folder = Path.Combine(Path.GetTempPath(), "arcmap-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);

            // A private X display, ended once this test process is gone.
            ProcessStartInfo xvfb = new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -nolisten tcp -screen 0 1024x768x24 2>/dev/null & x=$!; " +
                "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $x\"");
            xvfb.UseShellExecute = false;
            xvfb.RedirectStandardOutput = true;
            Process xvfbProcess = Process.Start(xvfb);
            // Xvfb -displayfd 1 writes the display number it chose to standard output; ReadLine
            // blocks until that line arrives.
            string display = xvfbProcess.StandardOutput.ReadLine();
            // Set before any window opens, so the agent's window and the child processes, which
            // inherit the environment, all use this display.
            Environment.SetEnvironmentVariable("DISPLAY", TestDisplay.WaitUntilOpen(":" + display.Trim()));
            // Mono keeps its registry under this path; the ArcMap children inherit it, so what
            // SetMachineValue writes here is what they read.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));

            string logConfig = Path.Combine(Folder, "log4net.xml");
            // Sends every log level to extension.log in the folder; ExtensionLog reads that file
            // for failure messages.
            File.WriteAllText(logConfig,
                "<log4net><appender name=\"file\" type=\"log4net.Appender.FileAppender\"><file value=\"" + Path.Combine(Folder, "extension.log") + "\" />" +
                "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%date [%thread] %-5level %logger - %message%newline\" /></layout></appender>" +
                "<root><level value=\"ALL\" /><appender-ref ref=\"file\" /></root></log4net>");
            SetMachineValue(@"SOFTWARE\QuadeVex\BravaTia", "logger_config_path", logConfig);

            // Lets the constructor wait until the agent window and the invoker exist, so neither
            // an early message nor Dispose finds them missing.
            ManualResetEvent ready = new ManualResetEvent(false);
            _agentThread = new Thread(delegate ()
            {
                // Creates the window named ULM_AGENT that the extension sends to; Receive is
                // attached before the loop starts.
                MessageSender agent = new MessageSender("ULM_AGENT");
                agent.OnMessageReceive += Receive;
                _agentThreadInvoker = new Control();
                // Forces the handle to be created on this thread, because BeginInvoke needs one.
                _agentThreadInvoker.CreateControl();
                ready.Set();
                // Pumps messages until Dispose posts Application.ExitThread.
                Application.Run();
                // Keeps the sender reachable for as long as the loop runs.
                GC.KeepAlive(agent);
            });
            // Windows Forms windows and their message loop need a single-threaded apartment.
            _agentThread.SetApartmentState(ApartmentState.STA);
            _agentThread.IsBackground = true;
            _agentThread.Start();
            ready.WaitOne();
        }

        public string Folder { get; private set; }

        public string Bin
        {
            // The folder of this test assembly, where Start looks for ArcMap.exe and the extension
            // library.
            get { return Path.GetDirectoryName(new Uri(typeof(Desktop).Assembly.CodeBase).LocalPath); }
        }

        /// <summary>Writes (null: deletes) a value under HKEY_LOCAL_MACHINE, as an installer would.</summary>
        public void SetMachineValue(string key, string name, string value)
        {
            // CreateSubKey opens the key or creates it, including any missing parents.
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                if (value == null)
                {
                    // With false, deleting a value that is absent is not an error.
                    registryKey.DeleteValue(name, false);
                }
                else
                {
                    registryKey.SetValue(name, value);
                }
                // Flush writes the change out, so a process started next sees it.
                registryKey.Flush();
            }
        }

        /// <summary>Starts the stand-in ArcMap with the extension and waits until its extensions have started.</summary>
        public Host Start(params string[] options)
        {
            // ArcMap.exe and the extension both come from Bin; the options follow, each quoted as
            // a single argument.
            string arguments = Quote(Path.Combine(Bin, "ArcMap.exe")) + " --load " + Quote(Path.Combine(Bin, "QuadeVex.BravaTia.ArcGisExtension.dll"));
            foreach (string option in options)
            {
                arguments += " " + Quote(option);
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // Relative paths used by ArcMap resolve inside the test folder.
            start.WorkingDirectory = Folder;
            // Host starts reading the output at once, since readiness is detected from it.
            Host host = new Host(this, Process.Start(start));
            // On a failed start within 30 seconds, the process is killed and the exception carries
            // its output and the log.
            if (!host.WaitUntilReady(30000))
            {
                host.Dispose();
                throw new InvalidOperationException("ArcMap did not start: " + host.Output + "\n" + ExtensionLog);
            }
            return host;
        }

        public string ExtensionLog
        {
            get
            {
                string log = Path.Combine(Folder, "extension.log");
                try
                {
                    // FileShare.ReadWrite lets this read the log while the extension still has it
                    // open for writing.
                    using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        return new StreamReader(stream).ReadToEnd();
                    }
                }
                catch (IOException)
                {
                    // A missing or locked log yields an empty string, so failure messages can
                    // still be built.
                    return "";
                }
            }
        }

        /// <summary>The first message from that process of that type after position (which moves past it), or null.</summary>
        public XmlDocument Next(int processId, MessageTypes type, ref int position, int timeoutMilliseconds, out DateTime received)
        {
            // The deadline is computed once, so waking up for unrelated messages does not extend
            // the total wait.
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            lock (_messages)
            {
                while (true)
                {
                    // Resumes from position. Messages from other processes or of other types are
                    // passed for good, so a later call for another type will not see them.
                    for (; position < _messages.Count; position++)
                    {
                        XmlDocument message = _messages[position].Value;
                        XmlElement sender = (XmlElement)message.SelectSingleNode("/ULM/SENDER");
                        XmlElement body = (XmlElement)message.SelectSingleNode("/ULM/MESSAGE");
                        // Both SENDER and MESSAGE must be present, and the process id is compared
                        // as text; Enum.Parse throws on an unknown type name.
                        if (sender != null && body != null && sender.GetAttribute("process_id") == processId.ToString() &&
                            (MessageTypes)Enum.Parse(typeof(MessageTypes), body.GetAttribute("type"), true) == type)
                        {
                            received = _messages[position].Key;
                            // Moves past the match, so the next call returns a later message.
                            position++;
                            return message;
                        }
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        received = DateTime.MinValue;
                        return null;
                    }
                    // Releases the lock until Receive pulses or the remaining time runs out, then
                    // scans again from position.
                    Monitor.Wait(_messages, left);
                }
            }
        }

        /// <summary>
        /// Runs on the agent thread for each incoming message; LoadXml throws on text that is not
        /// well-formed XML.
        /// </summary>
        private void Receive(string message)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(message);
            lock (_messages)
            {
                _messages.Add(new KeyValuePair<DateTime, XmlDocument>(DateTime.Now, xml));
                // Wakes every waiting Next, because each one waits for a different process or
                // type.
                Monitor.PulseAll(_messages);
            }
        }

        private static string Quote(string argument)
        {
            // Wraps the argument in double quotes and escapes inner quotes with a backslash; for
            // example, a"b becomes "a\"b".
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        public void Dispose()
        {
            // ExitThread must run on the thread whose loop it ends, so it is posted through the
            // invoker.
            _agentThreadInvoker.BeginInvoke(new MethodInvoker(Application.ExitThread));
            // Waits at most five seconds; the thread is a background thread either way.
            _agentThread.Join(5000);
            try
            {
                // An IOException, such as a file still in use, is ignored and leaves the folder
                // behind.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>One running stand-in ArcMap.</summary>
    public sealed class Host : IDisposable
    {
        private readonly Desktop _desktop;
        private readonly Process _process;
        /// <summary>
        /// Set when a line starting with READY appears on either output stream.
        /// </summary>
        private readonly ManualResetEvent _ready = new ManualResetEvent(false);
        private readonly System.Text.StringBuilder _output = new System.Text.StringBuilder();
        /// <summary>
        /// This host's read position in the desktop's message list; it only moves forward.
        /// </summary>
        private int _position;

        public Host(Desktop desktop, Process process)
        {
            _desktop = desktop;
            _process = process;
            // Id names the extension's window (BRAVATIA_EXT_ followed by the id) and filters
            // messages by sender.
            Id = process.Id;
            _process.OutputDataReceived += OnOutput;
            _process.ErrorDataReceived += OnOutput;
            // Reading both streams asynchronously keeps the child from blocking on full pipes and
            // collects everything into Output.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public int Id { get; private set; }

        public string Output
        {
            get { lock (_output) { return _output.ToString(); } }
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            // A null line marks the end of the stream.
            if (e.Data == null)
            {
                return;
            }
            lock (_output)
            {
                _output.AppendLine(e.Data);
            }
            if (e.Data.StartsWith("READY "))
            {
                _ready.Set();
            }
        }

        public bool WaitUntilReady(int timeoutMilliseconds)
        {
            // Polls in 100 ms steps, so a process that exits early ends the wait instead of using
            // the full timeout.
            for (int waited = 0; waited < timeoutMilliseconds && !_process.HasExited; waited += 100)
            {
                if (_ready.WaitOne(100))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Sends the text to the extension's window, as the agent does.</summary>
        public bool Send(string message)
        {
            // The extension's window is found by its name, which is built from the process id.
            return WinAPIs.SendMessageString("BRAVATIA_EXT_" + Id, message);
        }

        /// <summary>The user closes ArcMap's main window.</summary>
        public void Close()
        {
            // Relies on RedirectStandardInput having been set in Start.
            _process.StandardInput.WriteLine("close");
            _process.StandardInput.Flush();
        }

        public bool WaitForExit(int timeoutMilliseconds)
        {
            return _process.WaitForExit(timeoutMilliseconds);
        }

        public XmlDocument Next(MessageTypes type, int timeoutMilliseconds)
        {
            DateTime received;
            return Next(type, timeoutMilliseconds, out received);
        }

        public XmlDocument Next(MessageTypes type, int timeoutMilliseconds, out DateTime received)
        {
            // Passes this host's position by reference, so each call continues where the last one
            // stopped.
            return _desktop.Next(Id, type, ref _position, timeoutMilliseconds, out received);
        }

        public void Dispose()
        {
            try
            {
                // Kills the process only if it is still running; an InvalidOperationException from
                // the process object is ignored.
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
