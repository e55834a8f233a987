using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.Broker
{
    /// <summary>
    /// Brings the option to work with denial that require further resolving/analyzing or direct deal.
    /// </summary>
    public class DenialsHandler
    {
        private readonly ILog _logger;
        private readonly List<string> _multiplePoolVendorsLicensed;
        private readonly bool _hasLicenseFile;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hasLicenseFile">Server has license file installed?</param>
        /// <param name="multiplePoolVendorsLicensed">List of vendor name have Multiple-Pool license</param>
        /// <param name="logger">Logger</param>
        public DenialsHandler(bool hasLicenseFile, List<string> multiplePoolVendorsLicensed, ILog logger = null)
        {
            _logger = logger;
            if (_logger == null)
            {
                _logger = LogManager.GetLogger(typeof(DenialsHandler));
            }

            _hasLicenseFile = hasLicenseFile;
            _multiplePoolVendorsLicensed = multiplePoolVendorsLicensed;
        }

        /// <summary>
        /// Breaks denials to three categories:
        /// 1. Denials which require additional analyzing (Redundancy).
        /// 2. Denials themselves (should be handled directly or reject/unknown messages)
        /// 3. Filtered actions (only denials required resolving should be passed further
        /// </summary>
        /// <param name="logActions">Actions recieved from NotificationHandlerWorker</param>
        /// <param name="denialsForResolving">Denials which require additional analyzing (Redundancy)</param>
        /// <param name="directDenials">  Denials themselves (should be handled directly or reject/unknown messages</param>
        public void RouteDenials(ref IList<ILogAction> logActions, out IList<ILogAction> denialsForResolving, out IList<ILogAction> directDenials)
        {
            // seperate rejects and denials without information
            if (logActions == null)
            {
                logActions = new List<ILogAction>();
                denialsForResolving = new List<ILogAction>();
                directDenials = new List<ILogAction>();
                return;
            }

            // Denied actions with a null or empty series number cannot be resolved, so they go
            // straight to direct handling.
            var rejectsAndUnknown = logActions.Where(la => la.ActionType == LogAction.DENIED && string.IsNullOrEmpty(la.SeriesNo))
                .ToList();
            // Removing them first keeps them out of denialsForResolving below; an empty series
            // number would otherwise pass its null check.
            logActions = logActions.Except(rejectsAndUnknown)
                .ToList();
            directDenials = rejectsAndUnknown.ToList();

            // Only denials stay in logActions after this point if they end up needing resolving;
            // every branch below removes the others.
            denialsForResolving = logActions.Where(la => la.SeriesNo != null && la.ActionType == LogAction.DENIED).ToList();

            if (denialsForResolving != null && denialsForResolving.Count > 0)
            {
                // Without a license file every resolvable denial is handled directly and
                // denialsForResolving comes back empty.
                if (!_hasLicenseFile)
                {
                    _logger.InfoFormat("No license file, resolving is not required, move all denials-for-resolving to direct handling");

                    logActions = logActions.Except(denialsForResolving).ToList();
                    directDenials = directDenials.Concat(denialsForResolving).ToList();
                    denialsForResolving = new List<ILogAction>();
                    return;
                }

                // A null or empty vendor list is treated the same as no license file: nothing is
                // left for resolving.
                if (_multiplePoolVendorsLicensed == null || _multiplePoolVendorsLicensed.Count < 1)
                {
                    _logger.InfoFormat("No Multiple-Pool Vendor license, dropping all denials-for-resolving");

                    logActions = logActions.Except(denialsForResolving).ToList();
                    directDenials = directDenials.Concat(denialsForResolving).ToList();
                    denialsForResolving = new List<ILogAction>();
                    return;
                }

                // Vendor matching uses List.Contains, so it is exact and case-sensitive.
                var denialsForNotResolving = denialsForResolving.Where(d => !_multiplePoolVendorsLicensed.Contains(d.Vendor))
                    .ToList();
                if (denialsForNotResolving != null && denialsForNotResolving.Count > 0)
                {
                    _logger.InfoFormat("Dropping denials-for-resolving of Vendors that are not Multiple-Pool licensed");
                    // Except also removes duplicate entries from the remaining list, since it
                    // returns a distinct set.
                    denialsForResolving = denialsForResolving.Except(denialsForNotResolving).ToList();
                    directDenials = directDenials.Concat(denialsForNotResolving).ToList();
                    logActions = logActions.Except(denialsForNotResolving).ToList();
                }
            }
        }
    }
}
