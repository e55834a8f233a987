/*
 * Runs one background thread that polls the persisted-message store, handles each stored message
 * and queues any reply for its host. Subclasses supply ReadNextMessages and ProcessMessage and may
 * override OnNoMessage, Start and RequestStop. Each pass reads a batch, decodes each message,
 * hands it to ProcessMessage, enqueues a non-empty reply and then removes the message. An empty
 * read waits on an event that NotifyOnNewMessage or RequestStop sets, or times out; after a stop,
 * Join waits for the thread to end.
 */
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using System.IO;

namespace BravaTia.Server.Listeners
{
    abstract class ThreadBase
    {
        protected ILog _logger;

        protected PersistedMsgRepository _persistedMsgRepository =
            new PersistedMsgRepository("none");

        /// <summary>
        /// Subclasses pass this as the batch size of their store query.
        /// </summary>
        protected const int MaxMessagesPerQuery = 20;

        protected readonly IThreadData _threadData;

        // Data received from server
        protected System.Threading.ManualResetEvent _eventNewMsg =
            new System.Threading.ManualResetEvent(false);

        // Msgs (usually UDM) from LicenseServer
        protected Thread _thread;

        /// <summary>
        /// Written by RequestStop on the caller's thread and read by the worker; volatile makes the
        /// loop see the change. It is checked before each batch and around each message, so a
        /// message in progress finishes before the stop takes effect.
        /// </summary>
        private volatile bool _isReading = true;

        protected readonly IList<PersistedMsgRepository.HostPort> HostPortList;

        protected ThreadBase(IThreadData threadData)
        {
            _threadData = threadData;
            _logger = LogManager.GetLogger(GetType());

            HostPortList = new List<PersistedMsgRepository.HostPort>();
            foreach (var item in _threadData.HostsContext)
            {
                HostPortList.Add(
                    new PersistedMsgRepository.HostPort() { Host = item.Host, Port = item.Port });
            }

            // Created unstarted so subclass constructors can set its Name before Start.
            _thread = new Thread(ProcessMsgs);
        }

        /// <summary>
        /// log4net ThreadContext properties belong to the calling thread, so these tags reach the
        /// worker's log lines only when this runs on the worker, as the loop's hooks in LMThread
        /// do.
        /// </summary>
        public void SetThreadContext(int serverId)
        {
            log4net.ThreadContext.Properties[LicenseManagerPlugin.SERVER_ID_PROPERTY] =
                LicenseManagerPlugin.GenerateLoggerID(_threadData.CustomerName, serverId);

            log4net.ThreadContext.Properties[LicenseManagerPlugin.THREAD_ID_PROPERTY] =
                _thread.ManagedThreadId;
        }

        public void NotifyOnNewMessage()
        {
            _eventNewMsg.Set();
        }

        /// <summary>
        /// The state check makes a second Start do nothing, since Thread.Start on a started thread
        /// throws ThreadStateException.
        /// </summary>
        public virtual void Start()
        {
            if (_thread.ThreadState == System.Threading.ThreadState.Unstarted)
            {
                _thread.Start();
            }
        }

        public void Abort()
        {
            _thread.Abort();
        }

        /// <summary>
        /// The flag is cleared before the event is set, so a thread woken by the signal sees the
        /// stop when it rechecks the loop condition.
        /// </summary>
        public virtual void RequestStop()
        {
            _isReading = false;
            // signal waiting thread to stop waiting
            _eventNewMsg.Set();
        }

        public bool Join(int milisecTimeout)
        {
            // A thread that is unstarted or already stopped counts as joined at once, without
            // waiting.
            if ((_thread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
            {
                return true;
            }

            return _thread.Join(milisecTimeout);
        }

        public void ProcessMsgs()
        {
            // True after a batch with messages, so the event is reset once per change from data to
            // no data rather than on every idle pass.
            bool wasData = false;

            while (_isReading)
            {
                ResponseToRequest response = new ResponseToRequest();
                PersistedMessage currentMsg = null;
                try
                {
                    var persistedMsgs = ReadNextMessages();

                    if (persistedMsgs != null && persistedMsgs.Count > 0)
                    {
                        wasData = true;

                        _logger.DebugFormat("Got {0} persisted messages from DB", persistedMsgs.Count);

                        foreach (PersistedMessage persistedMsg in persistedMsgs)
                        {
                            if (!_isReading) break;

                            currentMsg = persistedMsg;
                            _logger.InfoFormatEx($"NOW Processing {persistedMsg} ");

                            // Zipped bodies are gunzipped, others read as UTF-8; the text is then
                            // URL-decoded, which also turns '+' into a space, before it is logged
                            // and handled.
                            var rawMessage = persistedMsg.IsZipped
                                ? Decompress(persistedMsg.MsgBody)
                                : System.Text.Encoding.UTF8.GetString(persistedMsg.MsgBody);

                            // fix encoding
                            rawMessage = HttpUtility.UrlDecode(rawMessage);
                            _logger.DebugFormat("Message content:\r\n{0}", rawMessage);

                            // data request
                            response.ResponseString = ProcessMessage(persistedMsg, rawMessage);
                            response.OutputFileName = "";
                            // Null or empty replies are not queued, and a reply is dropped when no
                            // host context matches the message's server and port; either way the
                            // message is removed next.
                            if (!string.IsNullOrEmpty(response.ResponseString))
                            {
                                // get response Q
                                var hostcontext =
                                    _threadData.GetHostContext(persistedMsg.LMServer, persistedMsg.Port);
                                if (hostcontext != null)
                                {
                                    hostcontext.ResponseQ.Enqueue(response.ResponseString);
                                }
                            }
                            _logger.DebugFormat("Removing persisted messages ID: {0}", persistedMsg.ID);
                            // Removal happens only after processing; a message whose handler
                            // throws is removed in the catch below so it is not read again.
                            _persistedMsgRepository.Remove(persistedMsg, _logger);
                            currentMsg = null;

                            if (!_isReading) break;
                        }
                    }
                    else
                    {
                        if (wasData)
                        {
                            wasData = false;

                            _eventNewMsg.Reset();
                        }

                        // Waits up to 10,000 ms; a timeout runs the OnNoMessage hook, while a
                        // signal from NotifyOnNewMessage or RequestStop returns early so the loop
                        // reads again or exits.
                        if (!_eventNewMsg.WaitOne(10000))
                        {
                            OnNoMessage();
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    _logger.Error("Exiting on Thread Abort");
                    return;
                }
                catch (Exception e)
                {
                    response.ResponseString = XMLBuilder.BuildErrorMessage("Server Error");
                    _logger.Error("Error processing message for port", e);
                    // currentMsg is set only between picking a message and removing it, so an
                    // error while reading a batch removes nothing; a failed removal is logged and
                    // the loop goes on.
                    if (currentMsg != null)
                    {
                        try
                        {
                            _persistedMsgRepository.Remove(currentMsg, _logger);
                        }
                        catch (Exception removeError)
                        {
                            _logger.Error("Error removing persisted message", removeError);
                        }
                    }
                }
            }
            _logger.Debug(">>> Graceful Exiting [while(IsReading)]");
        }

        /// <summary>
        /// Returns the next batch for this thread's hosts; null or empty means no work.
        /// </summary>
        protected abstract IList<PersistedMessage> ReadNextMessages();


        /// <summary>
        /// Called on the worker after each wait that ends with no signal; does nothing by default.
        /// </summary>
        protected virtual void OnNoMessage()
        {
        }

        /// <summary>
        /// Returns the reply text for one decoded message; null or empty sends no reply.
        /// </summary>
        protected abstract string ProcessMessage(PersistedMessage persistedMsg, string msgBody);

        /// <summary>
        /// Gunzips the whole body into memory in 4,096-byte reads, rewinds the buffer so the reader
        /// starts at its first byte, and decodes it as UTF-8.
        /// </summary>
        string Decompress(byte[] inBuf)
        {
            using (var outStream = new MemoryStream())
            {
                using (var decompressor = new System.IO.Compression.GZipStream(new MemoryStream(inBuf), System.IO.Compression.CompressionMode.Decompress))
                {
                    byte[] dataBuffer = new byte[4096];
                    int count;
                    while ((count = decompressor.Read(dataBuffer, 0, dataBuffer.Length)) > 0)
                    {
                        outStream.Write(dataBuffer, 0, count);
                    }
                    outStream.Seek(0, SeekOrigin.Begin);

                    using (var sr = new StreamReader(outStream, Encoding.UTF8))
                        return sr.ReadToEnd();
                }
            }
        }
    }
}
