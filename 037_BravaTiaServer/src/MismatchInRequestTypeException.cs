using System;

namespace BravaTia.Server
{
    /// <summary>
    /// Thrown when a SOAP request is read as a request type it is not.
    /// </summary>
    public class MismatchInRequestTypeException : Exception
    {
        public MismatchInRequestTypeException(Type requestedType)
            : base($"The request is not of type {requestedType?.Name}")
        {
            RequestedType = requestedType;
        }

        public Type RequestedType { get; }
    }
}
