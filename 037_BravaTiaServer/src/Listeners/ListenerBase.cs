/*
 * Accepts HTTP requests on a configured port, turns each request body into a message string, and
 * answers with XML, text or Excel content plus CORS headers, gzip-compressing large replies when
 * the client allows it. A subclass sets `_port`, `_useSSL` and `_maxNumberOfConsumerThreads` and
 * then calls `Start`. `Start` opens either a synchronous `HttpServer` drained by a long-running
 * `Listen` loop, or an `HttpServerAsync` when the port equals the configured logging listener
 * port. `Listen` hands each request to `HandleRequest`, which calls `HandleContext`, then
 * `MessageHandler`, and finally the subclass's `AnalyzeMessage`. `Stop` cancels the shared token
 * and stops whichever server was created.
 */
using log4net;
using BravaTia.Server.Listeners.Http;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using SeltaNo.Shared;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Security.Principal;

namespace BravaTia.Server.Listeners
{
    /// <summary>
    /// Base for the server's HTTP listeners: subclasses implement `AnalyzeMessage` and must set the
    /// port and thread fields before `Start` runs.
    /// </summary>
    public abstract class ListenerBase
    {
        /// <summary>
        /// `Start` creates only one of these two servers, chosen by comparing `_port` with the
        /// logging listener port.
        /// </summary>
        protected HttpServer _httpserver;
        protected HttpServerAsync _httpserverAsync;
        protected ILog _logger;
        /// <summary>
        /// The same token is passed to the `Listen` task and to every per-request task, so after
        /// `Stop` cancels it, queued requests that have not started are not run.
        /// </summary>
        protected readonly CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
        protected int _port;
        protected bool _useSSL;
        protected bool _isLightVersion = false;
        protected bool _isLiveMonitoringVersion = false;
        protected string _jalderenVer = null;
        protected bool _useACL = false;
        /// <summary>
        /// A negative value makes `Start` log an error and start no `Listen` loop, so requests on
        /// that server are never consumed.
        /// </summary>
        protected int _maxNumberOfConsumerThreads;
        protected TaskScheduler _consumptionScheduler;
        /// <summary>
        /// Lets `HandleContext` swallow the first `HttpListenerException` without logging it; that
        /// first one clears the flag, and every later one is logged.
        /// </summary>
        private bool _init = true;
        /// <summary>
        /// Requests that waited longer than this between receipt and handling are logged at error
        /// level instead of info.
        /// </summary>
        private readonly TimeSpan _timeInQueueThresholdError = TimeSpan.FromSeconds(10);
        private BravaTiaPerformanceCounters _ctrs;

        protected ListenerBase()
        {
            // `GetType()` gives the concrete subclass, so the logger and the performance counters
            // are named per listener type.
            _logger = LogManager.GetLogger(GetType());
            _ctrs = new BravaTiaPerformanceCounters(GetType().Name);
        }

        public virtual void Start()
        {
            _isLightVersion = Utils.ServerTools.IsLightVersion();
            _isLiveMonitoringVersion = Utils.ServerTools.IsLiveMonitoringVersion();
            _jalderenVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            try
            {
                // Settings are read from the "none" customer entry; an empty or whitespace value
                // leaves `_useACL` at its previous value.
                string _useACLStringVal = CustomerMapper.Map["none"].Config.Get("use_acl");
                if (_useACLStringVal.Trim() != "")
                {
                    _useACL = (_useACLStringVal.Trim().ToLower() == "true");
                }

                // `GetInt` falls back to -1 when the setting is absent. For example, with `_port`
                // 8080 and a logging port of 9000, the synchronous server and consumer loop are
                // used; with equal ports, the async server is used instead.
                if (_port
                    != CustomerMapper.Map["none"].Config.GetInt("logging_listener_port", -1))
                {
                    _httpserver = new HttpServer(_logger);
                    // The `RequireWindowsAuthentication` predicate is given to the server so it
                    // can decide per request whether Windows authentication is demanded.
                    _httpserver.Listen(_port.ToString(), _useSSL, RequireWindowsAuthentication);

                    if (_maxNumberOfConsumerThreads < 0)
                    {
                        _logger.ErrorFormatEx($"Number of consumer threads is not defined", null);
                    }
                    else
                    {
                        _logger.Info($"Starting consumers. Number of consumer threads is: {_maxNumberOfConsumerThreads}");
                        _consumptionScheduler = TaskScheduler.Default;
                        // `LongRunning` gives the blocking `Listen` loop a dedicated thread
                        // instead of holding a thread-pool worker indefinitely.
                        var task = new Task(Listen, _cancelTokenSource.Token, TaskCreationOptions.LongRunning);
                        task.Start();
                    }
                }
                else
                {
                    // No `Listen` loop is started on this branch.
                    _httpserverAsync = new HttpServerAsync(5);
                    _httpserverAsync.Listen(_port.ToString(), _useSSL);
                }
            }
            catch (Exception e)
            {
                _logger.Error("ListenerBase.Start()", e);
            }
        }

        /// <summary>
        /// Default demands no Windows authentication for any request; subclasses override this to
        /// require it.
        /// </summary>
        protected virtual Func<HttpListenerRequest, bool> RequireWindowsAuthentication =>
            (r) => false;

        /// <summary>
        /// Loops while the server reports itself initialized, dispatching each received request to
        /// its own task so slow handling does not delay accepting the next one. After a failure it
        /// sleeps 10 ms, which keeps a repeating error from spinning the CPU.
        /// </summary>
        protected void Listen()
        {
            while (_httpserver.Initialized)
            {
                try
                {
                    var context = _httpserver.ListenerGetContext();
                    // A null context is skipped without counting, and the loop simply polls again.
                    if (context != null)
                    {
                        Task.Factory.StartNew(() => { HandleRequest(context); }, _cancelTokenSource.Token, TaskCreationOptions.None, _consumptionScheduler);
                        _ctrs.CountEnqueue();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Error handling context", e);
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Logs how long the request sat in the queue, then times `HandleContext` with a stopwatch.
        /// The dequeue counter gets the elapsed ticks whether handling succeeded or threw. The
        /// final total is measured from `ReceivedDate`, so it includes queue time.
        /// </summary>
        private void HandleRequest(HttpServerRequest httpRequest)
        {
            LogTimeInQueue(httpRequest);
            var sWatch = Stopwatch.StartNew();
            try
            {
                HandleContext(httpRequest.Context);
                sWatch.Stop();
            }
            catch (Exception ex)
            {
                sWatch.Stop();
                _logger.Error("request:" + httpRequest.RequestId + " Error handling context", ex);
            }
            finally
            {
                _ctrs.CountDequeue(sWatch.ElapsedTicks);

                if (_logger.IsInfoEnabled)
                {
                    _logger.Info($"total request {httpRequest.RequestId} handle time is {DateTime.Now - httpRequest.ReceivedDate}");
                }
            }
        }

        private void LogTimeInQueue(HttpServerRequest httpRequest)
        {
            // Example: received at 12:00:00 and dequeued at 12:00:12 gives 12 s, which exceeds the
            // 10 s threshold and is logged as an error; 3 s is logged as info.
            var timeInQueue = DateTime.Now - httpRequest.ReceivedDate;
            if (timeInQueue > _timeInQueueThresholdError)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error($"Dequeue request {httpRequest.RequestId}. time in queue {timeInQueue}");
                }
            }
            else
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info($"Dequeue request {httpRequest.RequestId}. time in queue {timeInQueue}");
                }
            }
        }

        protected bool IsClientSupportAuthentication(HttpListenerRequest request)
        {
            // True only when the header parses as boolean true (`bool.TryParse` ignores case); a
            // missing or unparsable header yields false.
            return bool.TryParse(request.Headers["x-trusted-authentication-support"],
                out bool isTrusted) && isTrusted;
        }

        /// <summary>
        /// Builds the response for one request: it derives the body and the client IP, picks a
        /// built-in reply or calls `MessageHandler`, then sets the content type and writes the
        /// reply.
        /// </summary>
        private void HandleContext(HttpListenerContext context)
        {
            var res = new ResponseToRequest();
            bool isEncryptedMessage = false;
            try
            {
                // A request without a Content-Type gets a fixed plain-text greeting; its body is
                // never read and `MessageHandler` is not called.
                if (context.Request.ContentType == null)
                {
                    res = new ResponseToRequest();
                    res.Format = "text";
                    res.ResponseString = "Hello from BravaTia ;-)";
                }
                else
                {
                    String requestStr = ReadRequestStream(context.Request);

                    // A form-style "body=" prefix is removed after URL decoding, leaving only the
                    // message.
                    if (requestStr != null && requestStr.StartsWith("body="))
                    {
                        requestStr = requestStr.Remove(0, "body=".Length);
                    }

                    string ip;
                    // The trimmed header is used as-is, so a comma-separated proxy chain becomes
                    // the whole IP string.
                    string forwardHeader = context.Request.Headers["X-Forwarded-For"];
                    if ((forwardHeader != null) && (forwardHeader.Trim().Length > 0))
                    {
                        ip = forwardHeader.Trim();
                    }
                    else
                    {
                        ip = context.Request.RemoteEndPoint.Address.ToString();
                        // The IPv6 loopback is normalized so local callers always report the IPv4
                        // form.
                        if (ip == "::1")
                        {
                            ip = "127.0.0.1";
                        }
                    }

                    string requestStrIP;
                    if (requestStr != null)
                    {
                        // The 13-character marker lets the sender embed its own IP ahead of the
                        // message. Example: "abc@&@&@___@&@&@<ULM>..." gives ip "abc" and message
                        // "<ULM>...".
                        int index = requestStr.IndexOf("@&@&@___@&@&@");
                        if (index != -1)
                        {
                            requestStrIP = requestStr.Substring(0, index);

                            requestStr = requestStr.Substring(index + 13, requestStr.Length - index - 13);
                            ip = requestStrIP;
                        }
                    }

                    string requestUrl = context.Request.Url.ToString();
                    // Any URL containing crossdomain.xml gets a policy allowing access from every
                    // domain, and `res.Format` keeps its default.
                    if (requestUrl.IndexOf("crossdomain.xml") >= 0)
                    {
                        _logger.Debug("Cross domain request: " + requestUrl);
                        res.ResponseString =
                            "<!DOCTYPE cross-domain-policy SYSTEM " +
                            "\"http://www.macromedia.com/xml/dtds/cross-domain-policy.dtd\">" +
                            "<cross-domain-policy>" +
                            "   <allow-access-from domain=\"*\" />" +
                            "</cross-domain-policy>";
                    }
                    else
                    {
                        // If a GET request had no "post" parameter, `requestStr` is null here, so
                        // `MessageHandler` throws; the general catch below then logs the error and
                        // aborts the response.
                        res = MessageHandler(requestStr, ip, new AuthenticationDto(context.User?.Identity, IsClientSupportAuthentication(context.Request)));
                    }
                }

                // Disposing the response at the end of the block closes it and completes the reply
                // to the client.
                using (HttpListenerResponse response = context.Response)
                using (Stream output = response.OutputStream)
                {
                    // Format "xls" or "excel" sends an attachment such as export.xls. Any other
                    // value, including null, reaches the default branch and gets application/xml
                    // unless `isEncryptedMessage` is set.
                    switch (res.Format)
                    {
                        case "xls":
                        case "excel":
                            response.AddHeader("Content-Disposition", "attachment; filename=export." + res.Format);
                            response.ContentType = "application/vnd.ms-excel";
                            break;
                        case "text":
                            response.ContentType = "text/plain";
                            break;
                        default:
                            if (isEncryptedMessage)
                            {
                                response.ContentType = "text/plain";
                            }
                            else
                            {
                                response.ContentType = "application/xml";
                            }
                            break;
                    }
                    // A null response string is sent as an empty body.
                    string responseString = res.ResponseString ?? "";
                    //Bypass Crossdomain policy error CORS request
                    if (isEncryptedMessage)
                    {
                        // Wraps the reply in a call-like form: "abc" becomes "('abc')".
                        responseString = "('" + responseString + "')";
                    }
                    WriteResponse(context, responseString);
                }
            }
            catch (HttpListenerException ex)
            {
                if (!_init)
                {
                    _logger.Error("Error accepting message. Error number: " + ex.ErrorCode, ex);
                }
                else
                {
                    _init = false;
                }
            }
            catch (Exception e)
            {
                _logger.Error("General error accepting message.", e);
                context.Response.Abort();
            }
        }

        /// <summary>
        /// For GET requests it reads the "post" query value. For other methods it reads the body,
        /// gunzipping it when Content-Encoding mentions gzip and otherwise reading it as UTF-8.
        /// Both paths are then URL-decoded. A null request yields the empty string.
        /// </summary>
        private string ReadRequestStream(HttpListenerRequest request)
        {
            string requestStr = "";
            if (request != null)
            {
                if (request.HttpMethod.Equals("GET"))
                {
                    requestStr = request.QueryString["post"];
                }
                else
                {
                    using (Stream inputStream = request.InputStream)
                    {
                        // `Decompress` receives the same stream as `inputStream`, so the using
                        // block and the `GZipStream` both close one stream.
                        if (request.Headers["Content-Encoding"] != null && request.Headers["Content-Encoding"].Contains("gzip"))
                            requestStr = Decompress(request.InputStream);
                        else
                        {
                            using (StreamReader reader = new StreamReader(inputStream, Encoding.UTF8))
                            {
                                requestStr = reader.ReadToEnd();
                            }
                        }
                    }
                }
                requestStr = HttpUtility.UrlDecode(requestStr);
            }
            return requestStr;
        }

        /// <summary>
        /// The reply is gzipped only when it is over 100 characters (measured in characters, not
        /// bytes) and the client's Accept-Encoding mentions gzip. CORS headers are added to every
        /// reply. An OPTIONS preflight gets only headers, and every other method gets the body.
        /// </summary>
        private void WriteResponse(HttpListenerContext context, string responseStr)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(responseStr);
            if (responseStr.Length > 100
                && context.Request.Headers["Accept-Encoding"] != null &&
                context.Request.Headers["Accept-Encoding"].Contains("gzip"))
            {
                context.Response.AddHeader("Content-Encoding", "gzip");
                buffer = Compress(buffer);
            }

            // Echoes the caller's Origin so requests that send credentials are accepted; without
            // an Origin header, any origin is allowed.
            string targetOrigin = context.Request.Headers["Origin"] != null ? context.Request.Headers["Origin"] : "*";
            context.Response.AddHeader("Access-Control-Allow-Origin", targetOrigin);
            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.AddHeader("Cache-Control", "no-cache");
                context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, Authorization, X-Requested-With");
                // 1728000 seconds is 20 days, the time a browser may cache this preflight answer.
                context.Response.AddHeader("Access-Control-Max-Age", "1728000");
            }
            else
            {
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            }
        }

        private byte[] Compress(byte[] inBuf)
        {
            using (var ms = new MemoryStream())
            {
                using (MemoryStream originalFileStream = new MemoryStream(inBuf))
                {
                    // The `GZipStream` must be disposed before `ToArray` so the gzip footer is
                    // flushed; `MemoryStream.ToArray` still works after the compression stream
                    // closes `ms`.
                    using (GZipStream compressionStream = new GZipStream(ms, CompressionMode.Compress))
                    {
                        originalFileStream.CopyTo(compressionStream);
                    }
                }

                return ms.ToArray();
            }
        }

        private string Decompress(Stream inStream)
        {
            using (var ms = new MemoryStream())
            {
                using (var gzip = new GZipStream(inStream, CompressionMode.Decompress))
                {
                    byte[] buffer = new byte[4096];
                    int readCount = 0;

                    // Reads in 4096-byte chunks until `Read` returns 0, then rewinds the buffer so
                    // it can be decoded as UTF-8 from the start.
                    while ((readCount = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, readCount);
                    }

                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Pulls an optional customerid tag out of the message, then answers connection checks and
        /// SaaS reloads directly or decrypts and forwards the message to `AnalyzeMessage`. Errors
        /// become an XML error reply rather than an exception.
        /// </summary>
        private ResponseToRequest MessageHandler(string message, string senderIP, AuthenticationDto authentication)
        {
            ResponseToRequest response = new ResponseToRequest();
            string customerName = "none";
            int customerIdStart = message.IndexOf("<customerid>");
            // The test is > 0, so a tag at index 0 is not extracted. Example:
            // "<ULM><customerid>CustA</customerid>..." has its start at 5; 12 and 13 are the tag
            // lengths, so the name becomes "custa" and the message becomes "<ULM>...".
            if (customerIdStart > 0)
            {
                int customerIdEnd = message.IndexOf("</customerid>");
                customerName = message.Substring(customerIdStart + 12, customerIdEnd - customerIdStart - 12).ToLower();
                message = message.Substring(0, customerIdStart) + message.Substring(customerIdEnd + 13);
                // Blocks this request thread while that customer is being reloaded, so the request
                // is not analyzed against half-loaded customer data.
                FreezeReloadingCustomer(customerName);
            }

            try
            {
                message = message.Trim();
                string logmessage = message;
                if (_logger.IsInfoEnabled)
                {
                    // Passwords are masked before the message is logged; the unmasked message is
                    // what gets processed.
                    logmessage = global::SeltaNo.Shared.ServerTools.EncapsulatePasswords(logmessage);
                    _logger.InfoFormatEx($"Http request from {this.GetType().Name} (IP {senderIP}): {logmessage}. remote windows user is \"{authentication.Identity?.Name ?? "no user"}\", authenticated: {authentication.Identity?.IsAuthenticated}", null);
                }

                // Connection checks are compared by exact string after trimming; the first form
                // also returns the listener's class name.
                if (message == "<ULM>BravaTia Connection Check</ULM>")
                {
                    string listenerName = this.GetType().Name;
                    response.ResponseString = $"<ULM><MESSAGE type=\"Success\" />{listenerName}</ULM>";
                }
                else if (message == "<ULM>Connection Check</ULM>")
                {
                    response.ResponseString = "<ULM><MESSAGE type=\"Success\" /></ULM>";
                }
                else if (CustomerMapper.SaasMode && message.StartsWith("<ULM><MESSAGE type=\"reloadsaascustomers\"/>")) // only the SaaS manager sends it
                {
                    CustomerMapper.ReloadCustomersList(message);
                    // Clearing the in-process list releases any requests waiting in
                    // `FreezeReloadingCustomer`.
                    CustomerMapper.CustomerReloadInProcessList.Clear();
                    response.ResponseString = "<ULM><MESSAGE type=\"Success\" /></ULM>";
                }
                else
                {
                    //Decript message if neccesary
                    bool encrypted = false;
                    // Messages not starting (case-insensitively) with <ulm> or one of the two XML
                    // declarations are tried as encrypted. The decrypted text is used only if it
                    // starts with <ulm>; otherwise the original text is passed on with encrypted
                    // false.
                    if (!message.ToLower().StartsWith("<ulm>")
                        && !message.ToLower().StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?>")
                        && !message.ToLower().StartsWith(@"<?xml version=""1.0"" encoding=""utf-8"""))
                    {

                        string msgDecrypted = Utils.RSA.Encryptor.BravaTiaDecrypt(message);

                        msgDecrypted = Tools.Text2XML(msgDecrypted);
                        if (msgDecrypted.ToLower().StartsWith("<ulm>"))
                        {
                            message = msgDecrypted;
                            encrypted = true;
                        }
                    }

                    response = AnalyzeMessage(message, senderIP, customerName, encrypted, authentication);
                }
            }
            catch (Exception e)
            {
                // A failure in decryption or in `AnalyzeMessage` is turned into an error-message
                // reply, and the masked input is logged.
                response.ResponseString = XMLBuilder.BuildErrorMessage("Error receiving message");
                _logger.Error("Httpserver_OnDataReceived: Error receiving message: " + global::SeltaNo.Shared.ServerTools.EncapsulatePasswords(message), e);
            }

            if (_logger.IsInfoEnabled)
            {
                _logger.InfoFormat("Http reply: {0}", global::SeltaNo.Shared.ServerTools.EncapsulatePasswords(response.ResponseString));
            }
            return response;
        }

        /// <summary>
        /// Implemented per listener type to process the decoded message; the flag tells whether it
        /// arrived encrypted.
        /// </summary>
        public abstract ResponseToRequest AnalyzeMessage(string message, string senderIP, string customerName, bool messageWasEnctypted, AuthenticationDto authentication);

        private void FreezeReloadingCustomer(string customerName)
        {
            // Polls every 100 ms with no time limit; the wait ends when a SaaS reload clears the
            // list.
            while (CustomerMapper.CustomerReloadInProcessList.Contains(customerName))
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Only the `GetValue` message type requires encryption; every other type returns false.
        /// </summary>
        internal bool RequestRequiersEncryption(MessageTypes msgType)
        {
            bool itRequires = false;
            if (msgType == MessageTypes.GetValue)
            {
                itRequires = true;
            }
            return itRequires;
        }

        /// <summary>
        /// Cancels the token first so queued request tasks that have not started are dropped.
        /// Either server field may be null, depending on which branch `Start` took.
        /// </summary>
        virtual internal void Stop()
        {
            _cancelTokenSource.Cancel();
            _logger.Debug($"Stop Listener {GetType().Name}");
            _httpserver?.Stop();
            _httpserverAsync?.Stop();
        }

        /// <summary>
        /// Replaces the flag that `Start` read from the use_acl setting, so it can change without
        /// restarting the listener.
        /// </summary>
        internal void RefreshACL(bool newValue)
        {
            _useACL = newValue;
        }
    }
}
