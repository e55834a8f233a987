/*
 * Scores how much a redistribution disturbed the license sessions, starting from 100. Callers
 * record a reject, shift or trim for each session through the Add methods. Score weights each
 * recorded change by its penalty and by the usage count UsagesCalculator gives for that session.
 * It then scales the sum against the total licenses in the sessions passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal sealed class FixUsagesScoreCalculator
    {
        private enum SessionChanges
        {
            Reject,

            Shift,

            Trim,
        }

        private const Int32 TrimScore  = 3;

        private const Int32 RejectScore = 2;

        private const Int32 ChangeScore = 1;

        /// <summary>
        /// Holds one change per session. A later Add for the same session replaces the earlier one,
        /// so each session is counted once.
        /// </summary>
        private IDictionary<SessionTyped, SessionChanges> Changes { get; } =
            new Dictionary<SessionTyped, SessionChanges>();


        public FixUsagesScoreCalculator(Sessions sessions, UsagesCalculator usagesCalculator)
        {
            if (sessions == null)
            {
                throw new ArgumentNullException(nameof(sessions));
            }

            if (usagesCalculator == null)
            {
                throw new ArgumentNullException(nameof(usagesCalculator));
            }

            UsagesCalculator = usagesCalculator;

            // Example: sessions holding 200 licenses in all give PercentValue 200 * 3 / 100.0 = 6.
            var total = sessions.SelectMany(item => item.Value).Sum(item => item.NumOfLicenses);
            PercentValue = total * TrimScore / 100.0;
        }


        private UsagesCalculator UsagesCalculator { get; }

        /// <summary>
        /// 1% от общего числа лицензий, умноженное на наибольшее значение штрафа за плохое перераспределение лицензий.
        /// </summary>
        private Double PercentValue { get; }


        /// <summary>
        /// A penalty sum of 12 against PercentValue 6 costs 2 points and scores 98. The cast
        /// truncates, so a sum of 11 gives 100 - 1 = 99. With no licenses at all the score is 100,
        /// whatever changes were recorded.
        /// </summary>
        public Int32 Score()
        {
            if(PercentValue == 0)
            {
                return 100;
            }

            var result = Changes.Sum(GetScore);
            return 100 - (Int32)(result / PercentValue);
        }

        public void AddReject(SessionTyped typed)
        {
            if (typed == null)
            {
                throw new ArgumentNullException(nameof(typed));
            }

            Changes[typed] = SessionChanges.Reject;
        }

        public void AddTrim(SessionTyped typed)
        {
            if (typed == null)
            {
                throw new ArgumentNullException(nameof(typed));
            }

            Changes[typed] = SessionChanges.Trim;
        }

        public void AddShift(SessionTyped typed)
        {
            if (typed == null)
            {
                throw new ArgumentNullException(nameof(typed));
            }

            Changes[typed] = SessionChanges.Shift;
        }


        /// <summary>
        /// The unit penalty (trim 3, reject 2, shift 1) is multiplied by the session's usage count.
        /// A trimmed session with 2 usages adds 6.
        /// </summary>
        private Int32 GetScore(KeyValuePair<SessionTyped, SessionChanges> changes)
        {
            Int32 score;

            switch (changes.Value)
            {
                case SessionChanges.Reject:
                    score = RejectScore;
                    break;
                case SessionChanges.Shift:
                    score = ChangeScore;
                    break;
                case SessionChanges.Trim:
                    score = TrimScore;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(changes), changes,
                        "Unsupported type of session changes.");
            }

            return score * UsagesCalculator.Usages(changes.Key);
        }
    }
}
