/*
 * Accepts HTTP requests on a dedicated thread and hands each one to the thread pool for
 * persistence. Listen registers the /SeltaNo/ and /crossdomain.xml/ prefixes, creates the
 * Persistence instance, starts the listener, sizes its http.sys queue and starts the accept
 * thread. HandleRequests blocks on GetContext and queues HandleContext for each request;
 * HandleContext passes the context to Persistence and records its timing in the performance
 * counters. Stop aborts the listener first so the blocked accept ends, then ends the thread and
 * stops Persistence.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using SeltaNo.Shared;

namespace BravaTia.Server.Listeners.Http
{
    public class HttpServerAsync : IDisposable
    {
        private readonly int _maxThreads;
        private readonly HttpListener _listener;
        private Thread _listenerThread;
        private readonly TaskScheduler _scheduler;
        private BravaTiaPerformanceCounters _ctrs;
        private ILog _logger;
        private string _port;
        private Persistence _persister;

        public HttpListener Listener => this._listener;
        public Persistence Persister => this._persister;

        /// <summary>
        /// Only creates objects; nothing listens and no thread runs until Listen is called.
        /// </summary>
        public HttpServerAsync(int maxThreads)
        {
            _maxThreads = maxThreads;
            _scheduler = TaskScheduler.Default;
            _listener = new HttpListener();
            _listenerThread = new Thread(HandleRequests);
            _listenerThread.Name = "ServerAsync Listener";
            _ctrs = new BravaTiaPerformanceCounters(GetType().Name);
        }

        /// <summary>
        /// The logger and persister are assigned here, so Stop and Dispose depend on Listen having
        /// run. Start failures are logged but, unlike in HttpServer, not rethrown.
        /// </summary>
        public void Listen(string port, bool useSSL)
        {
            _logger = LogManager.GetLogger(GetType());

            if (!HttpListener.IsSupported)
            {
                _logger.Fatal("Windows XP SP2, Server 2003, or higher is required to use the HttpListener class.");
                return;
            }

            _port = port;
            string[] prefixes = new string[2];
            if (useSSL)
            {
                prefixes[0] = "https://*:" + port + "/SeltaNo/";
                prefixes[1] = "https://*:" + port + "/crossdomain.xml/";
            }
            else
            {
                prefixes[0] = "http://*:" + port + "/SeltaNo/";
                prefixes[1] = "http://*:" + port + "/crossdomain.xml/";
            }

            if (prefixes == null || prefixes.Length == 0)
            {
                _logger.Fatal("Prefixes are not defined. Listener cannot start (on port " + port + ")");
                return;
            }

            if (_logger.IsInfoEnabled)
            {
                StringBuilder builder = new StringBuilder("Server is starting to listen on port: ");
                builder.Append(port);
                if (useSSL)
                {
                    builder.Append(" using ssl.");
                }
                builder.Append("  Prefix is ");
                builder.Append(prefixes[0]);
                _logger.Info(builder.ToString());
            }

            foreach (string s in prefixes)
            {
                this._listener.Prefixes.Add(s);
            }

            try
            {
                // Persistence is created before Start so that it exists when the accept thread
                // delivers the first request.
                _persister = new Persistence();
                _listener.Start();
                HttpApi.SetRequestQueueParam(_listener, 6000, 1);
                _listenerThread.Start();
            }
            catch (HttpListenerException ex)
            {
                _logger.Fatal("Http listener Async could not start (on port " + port + ")", ex);
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        public void Stop()
        {
            _logger.Info(string.Format("Stopping http listener on port: {0}", _port));
            // Aborting the listener first makes the blocked GetContext throw and IsListening turn
            // false, so HandleRequests leaves its loop.
            this._listener.Abort();

            if (_listenerThread != null)
            {
                if (_listenerThread.IsAlive)
                {
                    // Abort covers a thread still running after the listener abort; Join waits
                    // until it has ended before Persistence is stopped.
                    _listenerThread.Abort();
                    _listenerThread.Join();
                }
            }
            _listenerThread = null;
            _persister.Stop();
        }

        private void HandleRequests()
        {
            // Each pass blocks in GetContext, and either exception from it ends the loop and with
            // it the thread.
            while (this._listener.IsListening)
            {
                try
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (HttpListenerException httpEx)
                    {
                        _logger.Error("HttpListenerException", httpEx);
                        break; // Server is down
                    }
                    catch (Exception other)
                    {
                        _logger.Error("Exception", other);
                        break; // Server is down
                    }

                    // The context goes to a task so the loop returns to GetContext at once.
                    // Requests therefore run concurrently, and PersistIncomingMessage may run on
                    // several pool threads at the same time.
                    Task.Factory.StartNew(() => HandleContext(context), CancellationToken.None, TaskCreationOptions.None, this._scheduler);
                }
                catch (Exception e)
                {
                    _logger.Error("Error handling request. Exception is expected mostly in Stopping process, Nothing to do.", e);
                }
            }
        }

        private void HandleContext(HttpListenerContext context)
        {
            // The stopwatch spans enqueue to dequeue; ElapsedTicks are Stopwatch ticks, not
            // TimeSpan ticks.
            var sw = Stopwatch.StartNew();
            try
            {
                _ctrs.CountEnqueue();
                // Chunked transfer encoding lets the response be written without setting
                // Content-Length in advance.
                context.Response.SendChunked = true;
                _persister.PersistIncomingMessage(context);
            }
            catch (Exception ex)
            {
                _logger.Error("Error persisting incoming request", ex);
                try
                {
                    // A failed persist aborts the response, closing the connection without a
                    // normal reply; an error while aborting is only logged.
                    context.Response.Abort();
                }
                catch (Exception abortEx)
                {
                    _logger.Error("Error closing response", abortEx);
                }
            }
            finally
            {
                sw.Stop();
                // Runs on success and failure alike, so each request is recorded once.
                _ctrs.CountDequeue(sw.ElapsedTicks);
            }
        }
    }
}
