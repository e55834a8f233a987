/*
 * A separate exception type that callers can catch apart from others, with the usual empty,
 * message, and message-plus-inner constructors.
 */
using System;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class QuantitiesValidationException : Exception
    {
        public QuantitiesValidationException()
        {
        }

        public QuantitiesValidationException(string message)
            : base(message)
        {
        }

        public QuantitiesValidationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
