/*
 * Builds ConsoleAlert records, stamped with the current UTC time and the severity's enum name, and
 * hands them to a ConsoleAlertRepository for the given customer. Alerts are saved either directly
 * or inside a session the caller owns.
 */
using System;
using System.Threading.Tasks;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using NHibernate;

namespace BravaTia.Server
{
    /// <summary>
    /// Adds an alert to the administrator console of a customer.
    /// </summary>
    public static class ConsoleAlertHelper
    {
        /// <summary>
        /// Passes no session or duplicate flag, unlike the async variant.
        /// </summary>
        public static void AddConsoleAlert(LicenseServer server, string title, string description, AlertSeverity severity, AlertSource source, string customerName = "none")
        {
            new ConsoleAlertRepository(customerName).Add(Create(server, title, description, severity, source));
        }

        /// <summary>
        /// Saves the alert in the caller's session; the caller commits.
        /// </summary>
        public static Task AddConsoleAlertAsync(ISession session, LicenseServer server, string title, string description, AlertSeverity severity, AlertSource source, bool checkForDuplicates, string customerName)
        {
            // The duplicate check is left to the repository, which receives the flag unchanged.
            return new ConsoleAlertRepository(customerName).AddAsync(Create(server, title, description, severity, source), checkForDuplicates, session);
        }

        private static ConsoleAlert Create(LicenseServer server, string title, string description, AlertSeverity severity, AlertSource source)
        {
            // Severity is stored as text through ToString while Source keeps its enum type; the
            // delivery time is taken when the record is built, before it is saved.
            return new ConsoleAlert
            {
                ParentServer = server,
                AlertTitle = title,
                Description = description,
                Severity = severity.ToString(),
                Source = source,
                DeliveryTimeUTC = DateTime.UtcNow
            };
        }
    }
}
