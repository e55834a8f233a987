/*
 * Sets http.sys request-queue properties on a running HttpListener by reading its non-public
 * RequestQueueHandle and calling HttpSetRequestQueueProperty from httpapi.dll.
 * SetRequestQueueParam sets the queue length and then the 503 response verbosity. It raises
 * HttpListenerException, naming the listener's port, if either call returns nonzero.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BravaTia.Server.Listeners.Http
{
    public static class HttpApi
    {
        /// <summary>
        /// The members take implicit values from 0 upward, and these values are passed to native
        /// code, so their order must not change.
        /// </summary>
        internal enum HTTP_SERVER_PROPERTY
        {
            HttpServerAuthenticationProperty,
            HttpServerLoggingProperty,
            HttpServerQosProperty,
            HttpServerTimeoutsProperty,
            HttpServerQueueLengthProperty,
            HttpServerStateProperty,
            HttpServer503VerbosityProperty,
            HttpServerBindingProperty,
            HttpServerExtendedAuthenticationProperty,
            HttpServerListenEndpointProperty,
            HttpServerChannelBindProperty,
            HttpServerProtectionLevelProperty
        }

        public enum HTTP_503_RESPONSE_VERBOSITY
        {
            Http503ResponseVerbosityBasic,
            Http503ResponseVerbosityLimited,
            Http503ResponseVerbosityFull
        }

        [DllImport("httpapi.dll", SetLastError = true)]
        internal static extern uint HttpSetRequestQueueProperty(CriticalHandle requestQueueHandle,
            HTTP_SERVER_PROPERTY serverProperty, IntPtr pPropertyInfo, uint propertyInfoLength, uint reserved,
            IntPtr pReserved);

        /// <summary>
        /// Unsafe because each property value is passed as a pointer to the parameter's stack copy.
        /// Since len is a long, eight bytes are declared. A verbose of 1 is
        /// Http503ResponseVerbosityLimited in the enum above.
        /// </summary>
        public static unsafe void SetRequestQueueParam(HttpListener listener, long len, int verbose)
        {
            var privateFieldInfo = typeof(HttpListener)
                .GetProperties(BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == "RequestQueueHandle");
            // Mono's HttpListener has no http.sys request queue (and there is no httpapi.dll):
            // nothing to set, and the listener serves as it is.
            if (privateFieldInfo == null)
                return;
            var value = privateFieldInfo.GetValue(listener, null);
            var queueLengthFailCode = HttpSetRequestQueueProperty(
                (CriticalHandle)value,
                HTTP_SERVER_PROPERTY.HttpServerQueueLengthProperty,
                new IntPtr(&len),
                (uint)Marshal.SizeOf(len),
                0,
                IntPtr.Zero);

            // Both settings are attempted before either result is checked.
            var verbosityFailCode = HttpSetRequestQueueProperty(
                (CriticalHandle)value,
                HTTP_SERVER_PROPERTY.HttpServer503VerbosityProperty,
                new IntPtr(&verbose),
                (uint)Marshal.SizeOf(verbose),
                0,
                IntPtr.Zero);

            if (queueLengthFailCode != 0 || verbosityFailCode != 0)
            {
                var port = listener.Prefixes.First();
                port = port.Substring(0, port.LastIndexOf(":") + 5);
                // When both calls fail, only the queue-length error is thrown.
                if (queueLengthFailCode != 0)
                {
                    throw new HttpListenerException((int)queueLengthFailCode, "Error while setting Listener queue length. Listener on port: " + port);
                }
                throw new HttpListenerException((int)verbosityFailCode, "Error while setting 503 verbosity. Listener on port: " + port);
            }
        }

    }
}
