/*
 * Exception with a fixed message, for when an asynchronous operation is already running.
 */
using System;

namespace BravaTia.Server.ProcessOutput
{
    public class AlreadyRunningException : ApplicationException
    {
        public AlreadyRunningException()
            : base("Asynchronous operation already running")
        {
        }
    }
}
