/*
 * Runs usage fixes over one set of sessions. The session collections are kept in a Sessions object
 * and a SessionsUsageFixer is created alongside it; both are fixed at construction, so repeated
 * Fix calls act on the same session objects. Each Fix method rejects a null limit list with
 * ArgumentNullException and wraps the limits in a UsageLimitCollection with the infinityRange
 * flag. It then passes the optional start time through to the matching fixer method and returns
 * the fixer's integer result, which callers log as a score.
 */
using System;
using System.Collections.Generic;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Utils;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal sealed class UsageValidationAlgorithm
    {
        private readonly Sessions Sessions;
        private readonly SessionsUsageFixer Fixer;


        /// <summary>
        /// The six lists go into Sessions in this same order, new sessions first. The logger may be
        /// null and is handed straight to the fixer.
        /// </summary>
        public UsageValidationAlgorithm(IList<IUsage> newSessionsDetectedPerFeature
            , IList<IUsage> updatedSessionsDetectedPerFeature
            , IList<IUsage> existingOpenSessionsDetectedPerFeature
            , IList<IUsage> closedSessionsDetectedPerFeature
            , IList<IUsage> candidateCloseSessionsPerFeature
            , IList<IUsage> historicSessionsPerFeature, ILog log = null)
        {
            Sessions = new Sessions(newSessionsDetectedPerFeature
                                                         , updatedSessionsDetectedPerFeature
                                                         , existingOpenSessionsDetectedPerFeature
                                                         , closedSessionsDetectedPerFeature
                                                         , candidateCloseSessionsPerFeature
                                                         , historicSessionsPerFeature);
            Fixer = new SessionsUsageFixer(log);
        }

        public UsageValidationAlgorithm(Sessions sessions, ILog log = null)
        {
            Sessions = sessions;
            Fixer = new SessionsUsageFixer(log);
        }

        /// <summary>
        /// Takes DateTimeUsageLimit values, as built from feature statistics, and sends them to the
        /// fixer's level check rather than its totals check.
        /// </summary>
        public int FixSessionsByLevels(IList<DateTimeUsageLimit> statistics, bool infinityRange = false, DateTime? start = null)
        {
            if (statistics == null) throw new ArgumentNullException(nameof(statistics));
            var quant = new UsageLimitCollection(statistics, infinityRange);

            return Fixer.FixSessionsByLevels(Sessions, quant, start);
        }

        /// <summary>
        /// Both FixSessionsByTotals overloads end in the same fixer call and differ only in whether
        /// they take DateTimeUsageLimit or UsageLimit values.
        /// </summary>
        public int FixSessionsByTotals(IList<DateTimeUsageLimit> quantities, bool infinityRange = false, DateTime? start = null)
        {
            if (quantities == null) throw new ArgumentNullException(nameof(quantities));
            var quant = new UsageLimitCollection(quantities, infinityRange);

            return Fixer.FixSessionsByTotals(Sessions, quant, start);
        }

        public int FixSessionsByTotals(IList<UsageLimit> quantities, bool infinityRange = false, DateTime? start = null)
        {
            if (quantities == null) throw new ArgumentNullException(nameof(quantities));
            var quant = new UsageLimitCollection(quantities, infinityRange);

            return Fixer.FixSessionsByTotals(Sessions, quant, start);
        }

        /// <summary>
        /// Dup fixes take UsageLimit ranges and call the fixer's dup method with the same wrapping
        /// as the totals check.
        /// </summary>
        public int FixSessionsByDup(IList<UsageLimit> quantities, bool infinityRange = false, DateTime? start = null)
        {
            if (quantities == null) throw new ArgumentNullException(nameof(quantities));
            var quant = new UsageLimitCollection(quantities, infinityRange);

            return Fixer.FixSessionsByDup(Sessions, quant, start);
        }

    }
}
