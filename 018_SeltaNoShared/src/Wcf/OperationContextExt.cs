/*
 * Extension methods that pull the client address and the HTTP headers out of the current WCF
 * operation's incoming message properties, logging through the given logger, or through a class
 * logger when null is passed.
 */
namespace SeltaNo.Shared.Wcf
{
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

using log4net;

public static class OperationContextExt
{
    #region Public Methods and Operators

    public static string ClientIp(this OperationContext operationContext, ILog log)
    {
        if (operationContext == null)
        {
            throw new ArgumentNullException("operationContext");
        }

        if (log == null)
        {
            log = LogManager.GetLogger(typeof(OperationContextExt));
        }

        string address = "0.0.0.0";

        MessageProperties properties = operationContext.IncomingMessageProperties;

        object httpProperty;
        if (properties.TryGetValue(HttpRequestMessageProperty.Name, out httpProperty))
        {
            string xforward = ((HttpRequestMessageProperty)httpProperty).Headers["X-Forwarded-For"];
            if (xforward != null && xforward.Trim().Length > 0)
            {
                // The whole trimmed header value is returned, so a comma-separated list of several
                // hops comes back as that whole list, not just its first entry.
                address = xforward.Trim();
            }
            else
            {
                var endpoint =
                    properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                if (endpoint != null)
                {
                    address = endpoint.Address;

                    // The IPv6 loopback is mapped to its IPv4 form so that local callers report a
                    // single value.
                    if (address == "::1")
                    {
                        address = "127.0.0.1";
                    }
                }
                else
                {
                    log.Error("Can't resolve client IP Address");
                }
            }
        }

        return address;
    }

    public static WebHeaderCollection Headers(this OperationContext operationContext, ILog log)
    {
        if (operationContext == null)
        {
            throw new ArgumentNullException("operationContext");
        }

        if (log == null)
        {
            log = LogManager.GetLogger(typeof(OperationContextExt));
        }

        MessageProperties properties = operationContext.IncomingMessageProperties;

        object httpProperty;
        WebHeaderCollection headers = null;
        if (properties.TryGetValue(HttpRequestMessageProperty.Name, out httpProperty))
        {
            headers = ((HttpRequestMessageProperty)httpProperty).Headers;
        }

        // Null is returned when there is no HTTP request property; that case and an empty
        // collection are both logged as errors, but nothing is thrown.
        if (headers == null || headers.Count == 0)
        {
            log.Error("Can't get HTTP headers");
        }

        return headers;
    }

    #endregion
}
}
