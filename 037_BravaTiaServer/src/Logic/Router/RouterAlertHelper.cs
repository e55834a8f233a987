/*
 * Writes a console alert with Alert severity and Router as its source to the given customer's
 * console alert repository. Any failure is logged as a warning instead of thrown, so callers can
 * raise alerts from inside their own error handlers.
 */
using System;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Logic.Router
{
    public class RouterAlertHelper
    {
        private static log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(RouterAlertHelper));

        public static void AddRouterConsoleAlert(string customerName, string router, string title, string message)
        {
            try // handle failure to add console alerts - we should not notify that though.
            {
                ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(customerName);
                // Example title: router "r1" and title "KeepAlive" give "Router: r1 - KeepAlive "
                // with a trailing space. The delivery time is the current UTC time.
                ConsoleAlert consoleAlert = new ConsoleAlert
                {
                    AlertTitle = $"Router: {router} - {title} ",
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Description = message,
                    Severity = AlertSeverity.Alert.ToString(),
                    Source = AlertSource.Router
                };

                consoleAlertRepository.Add(consoleAlert);
            }
            catch (Exception exc)
            {
                _logger.Warn(exc);
            }
        }
    }
}
