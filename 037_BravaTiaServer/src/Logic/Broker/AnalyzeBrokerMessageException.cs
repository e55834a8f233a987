/*
 * Internal exception type with the three standard constructors: no arguments, a message, or a
 * message with an inner exception.
 */
using System;

namespace BravaTia.Server.Logic.Broker
{
    internal class AnalyzeBrokerMessageException : Exception
    {
        public AnalyzeBrokerMessageException() { }

        public AnalyzeBrokerMessageException(string message) : base(message) { }

        public AnalyzeBrokerMessageException(string message, Exception inner) : base(message, inner) { }
    }
}
