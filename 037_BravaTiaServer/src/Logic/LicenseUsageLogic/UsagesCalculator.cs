/*
 * Two interchangeable ways to measure how far a set of sessions exceeds its usage limit: count
 * each session's Usage value, or count each session as one. Overhead is the counted total minus
 * the limit, so a positive value means over the limit and zero or below means within it. E.g.
 * usages 2, 3 and 1 against a limit of 5 give 1 when counting by usages and -2 when counting by
 * sessions.
 */
using System;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal abstract class UsagesCalculator
    {
        /// <summary>
        /// The private constructor means only the nested classes can derive, so the two factory
        /// methods are the only source of instances.
        /// </summary>
        private UsagesCalculator()
        {
        }

        public int Usages(SessionTyped session)
        {
            return UsagesInternal(session);
        }

        public int Overhead(SessionsState sessionsState)
        {
            return OverheadInternal(sessionsState);
        }

        protected abstract int UsagesInternal(SessionTyped session);
        protected abstract int OverheadInternal(SessionsState sessionsState);

        public static UsagesCalculator ByNumberOfUsages()
        {
            return new CalculatorByNumberOfUsages();
        }

        public static UsagesCalculator ByNumberOfSessions()
        {
            return new CalculatorByNumberOfSessions();
        }

        private sealed class CalculatorByNumberOfUsages : UsagesCalculator
        {
            protected override int UsagesInternal(SessionTyped session)
            {
                if (session == null)
                    throw new ArgumentNullException("session");
                return session.Usage;
            }

            protected override int OverheadInternal(SessionsState state)
            {
                if (state == null)
                    throw new ArgumentNullException("state");
                // Sums through Usages, so each session is counted by this calculator's own rule.
                return state.Sessions.Select(Usages).Sum() - state.UsageLimit.Limit;
            }
        }

        private sealed class CalculatorByNumberOfSessions : UsagesCalculator
        {
            protected override int UsagesInternal(SessionTyped session)
            {
                if (session == null)
                    throw new ArgumentNullException("session");
                return 1;
            }

            protected override int OverheadInternal(SessionsState state)
            {
                if (state == null)
                    throw new ArgumentNullException("state");
                return state.Sessions.Count - state.UsageLimit.Limit;
            }
        }
    }
}
