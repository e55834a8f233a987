/*
 * Shared harness for the agent tests, with three parts. Desktop starts one Xvfb display and one
 * temp data folder per test process, and offers polling and reflection helpers. UiThread runs an
 * agent's ApplicationContext on its own STA thread and moves calls onto that thread through a
 * hidden control. HttpReceiver records each POSTed ULM document and answers it with a function
 * supplied by the caller. The fixtures call Desktop.Start before touching settings, build the
 * agent through UiThread, and dispose the UiThread, which destroys the ULM_AGENT window before
 * another agent starts in the same process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using QuadeVex.BravaTia.Shared;

// One agent at a time: both agents own the window ULM_AGENT, and their settings and lists are static.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Agents.Tests
{
    /// <summary>
    /// The user's desktop: a private X display (Xvfb) for the tray agents' windows, and the user's data folders
    /// (XDG_DATA_HOME/XDG_CONFIG_HOME, where Mono keeps user.config) in a temp folder.
    /// </summary>
    public static class Desktop
    {
        /// <summary>
        /// Guards Start so that fixtures starting at the same time launch Xvfb only once.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Non-null once Start has run; later calls return at once and reuse the same display and
        /// folder.
        /// </summary>
        private static Process _xvfb;

        public static string Folder { get; private set; }

        public static void Start()
        {
            lock (Lock)
            {
                if (_xvfb != null)
                {
                    return;
                }
                // The Guid in "N" format (32 hex digits, no hyphens) makes a fresh folder for each
                // test process.
                Folder = Path.Combine(Path.GetTempPath(), "agents-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Folder);
                // Xvfb under a shell that ends it when this test process ends (the exit handler doesn't run in the test host).
                ProcessStartInfo xvfb = new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -nolisten tcp -screen 0 1024x768x24 2>/dev/null & x=$!; " +
                    "while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $x\"");
                // With -displayfd 1, Xvfb writes its display number to the shell's standard
                // output; UseShellExecute must be false for that output to be redirected and read
                // below.
                xvfb.UseShellExecute = false;
                xvfb.RedirectStandardOutput = true;
                _xvfb = Process.Start(xvfb);
                // ReadLine blocks until Xvfb prints its number. A printed "1" becomes ":1", is
                // passed to TestDisplay.WaitUntilOpen, and its result is set as DISPLAY.
                Environment.SetEnvironmentVariable("DISPLAY", TestDisplay.WaitUntilOpen(":" + _xvfb.StandardOutput.ReadLine().Trim()));
                // Set before any Settings access, so the user.config written by the agent lands
                // under Folder/data, where the first-run test looks for it.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
                // Kills the shell and deletes the folder, ignoring any exception, for example when
                // the process has already ended or a file is still open.
                EventHandler end = delegate
                {
                    try
                    {
                        _xvfb.Kill();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        Directory.Delete(Folder, true);
                    }
                    catch (Exception)
                    {
                    }
                };
                AppDomain.CurrentDomain.ProcessExit += end;
            }
        }

        /// <summary>
        /// Polls the condition every 50 ms and returns true as soon as it holds. It returns false
        /// once the timeout (default 15000 ms, about 300 polls) has passed. The condition is
        /// checked at least once even with a timeout of 0, and an exception from it reaches the
        /// caller.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMilliseconds = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// If target is a Type, a static field of that type is read with a null instance; otherwise
        /// the field is looked up on the object's runtime type. Private fields declared only on a
        /// base type are not found, so an unknown name makes GetValue throw a
        /// NullReferenceException. A wrong T throws InvalidCastException.
        /// </summary>
        public static T Field<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return (T)field.GetValue(target is Type ? null : target);
        }

        /// <summary>
        /// Finds an instance method by name only, so an overloaded name throws
        /// AmbiguousMatchException. The method runs on the calling thread, which is why tests wrap
        /// UI handlers in Agent.Invoke. Exceptions from the method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return method.Invoke(target, args);
        }
    }

    /// <summary>The agent's UI thread: builds the ApplicationContext and runs it, as Program.Main does.</summary>
    public sealed class UiThread : IDisposable
    {
        private readonly Thread _thread;
        private Control _invoker;

        /// <summary>
        /// The thread first creates a hidden control whose handle lets Invoke and BeginInvoke reach
        /// this thread's message loop, then builds the context. ready is set whether or not
        /// creation failed, so the constructor never waits forever; the loop runs only when a
        /// context exists, and a creation error is rethrown on the caller's thread.
        /// </summary>
        public UiThread(Func<ApplicationContext> create)
        {
            Desktop.Start();
            Exception error = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            _thread = new Thread(delegate ()
            {
                try
                {
                    _invoker = new Control();
                    _invoker.CreateControl();
                    Context = create();
                }
                catch (Exception e)
                {
                    error = e;
                }
                ready.Set();
                if (Context != null)
                {
                    Application.Run(Context);
                }
            });
            // WinForms windows need a single-threaded apartment; as a background thread it does
            // not keep the test process alive.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            ready.WaitOne();
            if (error != null)
            {
                throw new InvalidOperationException("The agent did not start", error);
            }
        }

        public ApplicationContext Context { get; private set; }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; exceptions from the action come back
        /// to the caller.
        /// </summary>
        public void Invoke(Action action)
        {
            _invoker.Invoke(action);
        }

        /// <summary>
        /// Queues the action and returns at once, for actions that block the UI thread or keep it
        /// busy.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            _invoker.BeginInvoke(action);
        }

        public T Invoke<T>(Func<T> function)
        {
            return (T)_invoker.Invoke(function);
        }

        /// <summary>A window of the extension's kind (BRAVATIA_EXT_&lt;pid&gt;) on this thread, keeping what it receives.</summary>
        public List<string> ExtensionWindow(string title)
        {
            // The MessageSender is created inside Invoke so its window belongs to the UI thread
            // and its messages arrive in that loop. The list is filled on that thread, so callers
            // lock it while reading.
            List<string> received = new List<string>();
            Invoke(delegate
            {
                MessageSender window = new MessageSender(title);
                window.OnMessageReceive += delegate (string message) { lock (received) { received.Add(message); } };
                _windows.Add(window);
            });
            return received;
        }

        /// <summary>
        /// Only touched inside Invoke, so only the UI thread uses it; Dispose destroys each window
        /// kept here.
        /// </summary>
        private readonly List<NativeWindow> _windows = new List<NativeWindow>();

        /// <summary>Mono's DestroyHandle of a window that is no control throws half-way, so the title is taken off first.</summary>
        private static void Close(NativeWindow window)
        {
            // XplatUI's internal static Text(IntPtr, string) is found by reflection and used to
            // set the window's title to the empty string before DestroyHandle.
            Type xplatUI = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
            xplatUI.GetMethod("Text", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(IntPtr), typeof(string) }, null)
                .Invoke(null, new object[] { window.Handle, "" });
            try
            {
                window.DestroyHandle();
            }
            catch (InvalidCastException)
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread: destroys the extension windows and the agent's own window, ends
        /// the message loop, and disposes the context. Join waits up to 5000 ms and returns either
        /// way.
        /// </summary>
        public void Dispose()
        {
            Invoke(delegate
            {
                // The agent's own ULM_AGENT window goes too, so that the next agent of this process owns the title.
                _windows.Add(Desktop.Field<NativeWindow>(Context, "_messageSender"));
                foreach (NativeWindow window in _windows)
                {
                    Close(window);
                }
                Context.ExitThread();
                Context.Dispose();
            });
            _thread.Join(5000);
        }
    }

    /// <summary>The legacy BravaTia server's agent listener as the agent reaches it: HTTP POST to /SeltaNo, one ULM XML reply.</summary>
    public sealed class HttpReceiver : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<XmlDocument> _requests = new List<XmlDocument>();

        /// <summary>
        /// Handles one request at a time on a background thread: reads the UTF-8 body, parses it,
        /// records it under the lock, writes the answer and closes the response.
        /// </summary>
        public HttpReceiver(Func<XmlDocument, string> answer)
        {
            Port = TestPorts.FreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/SeltaNo/");
            _listener.Start();
            Thread thread = new Thread(delegate ()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // After Close, GetContext throws, and the thread returns, which is how
                        // Dispose stops it.
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    XmlDocument request = new XmlDocument();
                    request.LoadXml(body);
                    lock (_requests)
                    {
                        _requests.Add(request);
                    }
                    // A null answer is sent as an empty body.
                    byte[] reply = Encoding.UTF8.GetBytes(answer(request) ?? "");
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public int Port { get; private set; }

        /// <summary>The requests so far whose MESSAGE type is one of the names' value in the legacy enum.</summary>
        public List<XmlDocument> Requests(QuadeVex.BravaTia.Shared.Enums.MessageTypes type)
        {
            List<XmlDocument> found = new List<XmlDocument>();
            lock (_requests)
            {
                foreach (XmlDocument request in _requests)
                {
                    if (TypeOf(request) == type)
                    {
                        found.Add(request);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Parses the MESSAGE type case-insensitively into the BravaTia enum. A name that is not a
        /// member throws ArgumentException, and a message without MESSAGE throws
        /// NullReferenceException.
        /// </summary>
        public static QuadeVex.BravaTia.Shared.Enums.MessageTypes TypeOf(XmlDocument message)
        {
            string type = ((XmlElement)message.SelectSingleNode("/ULM/MESSAGE")).GetAttribute("type");
            return (QuadeVex.BravaTia.Shared.Enums.MessageTypes)Enum.Parse(typeof(QuadeVex.BravaTia.Shared.Enums.MessageTypes), type, true);
        }

        /// <summary>
        /// Closing the listener also ends the thread waiting in GetContext.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }
    }
}
