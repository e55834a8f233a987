/*
 * Adds AsTyped, which wraps a non-null usage together with a SessionType in a new SessionTyped. A
 * null usage throws ArgumentNullException.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using BravaTia.Server.DAL.Domain;
    using System;

    static class Extensions
    {
        public static SessionTyped AsTyped(this IUsage usage, SessionType type)
        {
            if (usage == null)
            {
                throw new ArgumentNullException("usage");
            }

            return new SessionTyped(usage, type);
        }
    }
}
