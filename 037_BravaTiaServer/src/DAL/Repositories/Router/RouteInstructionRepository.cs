/*
 * Tracks which host:port destinations the enabled route instructions point at, and keeps the
 * licensed set within a licensed quantity. Destinations are parsed from each instruction's
 * semicolon-separated TargetHosts and tallied per host/port pair; the number in use is the count
 * of distinct pairs on licensed instructions. ValidateCompliance compares that number with the
 * allowed quantity. It then flips IsLicensed on whole sets of instructions, one destination at a
 * time, inside one transaction, and re-reads the count. Read methods come in pairs: one opens its
 * own session from CustomerName, the other works in a session the caller supplies.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Logic.Router;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories.Router
{
    public class RouteInstructionRepository : RouterBaseRepository, IRouteInstructionRepository
    {
        /// <summary>
        /// The base parameterless constructor sets neither CustomerName nor _logger.
        /// </summary>
        public RouteInstructionRepository() : base() { }

        public RouteInstructionRepository(string customerName) : base(customerName)
        {
        }

        public int GetUniqueNumberOfDestinations()
        {
            int res = 0;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                res = GetUniqueNumberOfDestinations(session);

            }
            return res;
        }
        /// <summary>
        /// Counts distinct host/port pairs over enabled, licensed instructions; e.g. instruction A
        /// = "h1:80;h2:80" and B = "h1:80" give pairs (h1,80) and (h2,80), so the result is 2.
        /// </summary>
        public int GetUniqueNumberOfDestinations(ISession session)
        {
            return GetRouteDestinationPortCount(session, '1').Count;
        }

        /// <summary>
        /// Builds one entry per distinct host/port pair, holding the number of enabled instructions
        /// with the given licensed flag that name it; returns an empty list when nothing matches.
        /// </summary>
        private IList<RouteDestinationPortInstructionCount> GetRouteDestinationPortCount(ISession session, char licensed)
        {
            List<RouteDestinationPortInstructionCount> res = new List<RouteDestinationPortInstructionCount>();
            RouteInstruction instructionsAlias = null;

            var q = session.QueryOver<RouteInstruction>(() => instructionsAlias)
                .Where(() => instructionsAlias.IsLicensed == licensed)
                .Where(() => instructionsAlias.IsEnabled == '1');

            IList<RouteInstruction> instructions = q.List();
            if (instructions != null && instructions.Count > 0)
            {
                res = new List<RouteDestinationPortInstructionCount>();
                foreach (RouteInstruction i in instructions)
                {
                    if (i.TargetHosts != null)
                    {

                        // Each entry is split on ':' and parts 0 and 1 are taken as host and port,
                        // so every entry must contain a colon; anything after a second colon is
                        // dropped, and hosts and ports compare as exact strings.
                        var hosts = i.TargetHosts.Split(';')
                            .Select(th => Tuple.Create(th.Split(':')[0], th.Split(':')[1]));

                        foreach (var hostPort in hosts)
                        {
                            // The linear lookup keeps a single entry per pair; an instruction that
                            // lists the same pair twice counts it twice.
                            int index = res.FindIndex(d => d.TargetHost == hostPort.Item1 && d.TargetPort == hostPort.Item2);
                            if (index < 0)
                            {
                                res.Add(new RouteDestinationPortInstructionCount { TargetHost = hostPort.Item1, TargetPort = hostPort.Item2, NumOfInstructions = 1 });
                            }
                            else
                            {
                                res[index].NumOfInstructions++;
                            }
                        }
                    }
                }
            }
            return res;
        }

        internal int ValidateCompliance(int inUse, int quantityLicensed)
        {
            // A positive diff means more licensed destinations are in use than allowed, and a
            // negative one means spare licences; zero changes nothing and just returns the current
            // count.
            int diff = inUse - quantityLicensed;

            if (diff > 0)
            {
                //go on try to undo licensing in order to be allowed
                _logger.InfoFormat("We have to UN license {0} destinations", Math.Abs(diff));
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction tx = session.BeginTransaction())
                    {
                        // Unlicenses the diff licensed destinations with the fewest instructions
                        // first; e.g. inUse 12 and quantity 10 give diff 2, so the two least-used
                        // pairs lose their licence.
                        var destsToUnlicense = GetRouteDestinationPortCount(session, '1')
                            .OrderBy(d => d.NumOfInstructions)
                            .Take(diff).ToList();

                        if (destsToUnlicense != null && destsToUnlicense.Count > 0)
                        {
                            foreach (var dest in destsToUnlicense)
                            {
                                // Every enabled licensed instruction naming this destination is
                                // flipped, which can also drop other pairs those instructions
                                // carry from the licensed set.
                                int upDatedInstance = ChangeLicenseInstructionsByDestination(session, dest, '0');
                                _logger.InfoFormat("We UN licensed {0} destinations", upDatedInstance);
                            }
                        }

                        tx.Commit();
                        // The console alert is raised only in this over-limit branch, after the
                        // commit.
                        RouterAlertHelper.AddRouterConsoleAlert(CustomerName, "", "Validate Compliance", "Some instructions destinations were unlicensed. Please check your BravaTia Router license. ");
                    }
                }
            }
            else if (diff < 0)
            {
                //go on try to license the possible
                _logger.InfoFormat("We can try to license {0} destinations", Math.Abs(diff));

                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction tx = session.BeginTransaction())
                    {
                        // Licenses up to |diff| unlicensed destinations, most-used first, so the
                        // spare licences cover as many instructions as possible.
                        var destsToLicense = GetRouteDestinationPortCount(session, '0')
                            .OrderByDescending(d => d.NumOfInstructions)
                            .Take(Math.Abs(diff)).ToList();

                        if (destsToLicense != null && destsToLicense.Count > 0)
                        {
                            foreach (var dest in destsToLicense)
                            {
                                int upDatedInstance = ChangeLicenseInstructionsByDestination(session, dest, '1');
                                _logger.InfoFormat("We licensed {0} destinations", upDatedInstance);
                            }
                        }

                        tx.Commit();
                    }
                }
            }

            // Recounted in a fresh session after the commit, because flipping whole instructions
            // may change the number of distinct pairs by more or less than diff.
            return GetUniqueNumberOfDestinations();
        }

        /// <summary>
        /// Queries all enabled instructions whose flag differs from allowLicense and sets the flag
        /// on those whose TargetHosts contain the destination's host and port; the updates are
        /// written when the caller's transaction commits. Returns how many instructions changed.
        /// </summary>
        private int ChangeLicenseInstructionsByDestination(ISession session, RouteDestinationPortInstructionCount destToDis, char allowLicense)
        {
            int updateItems = 0;
            IList<RouteInstruction> instructionsToUpdate = session.QueryOver<RouteInstruction>()
                .Where(i => i.IsEnabled == '1' && i.IsLicensed != allowLicense).List();
            if (instructionsToUpdate != null && instructionsToUpdate.Count > 0)
            {
                foreach (RouteInstruction i in instructionsToUpdate)
                {
                    if (i.TargetHosts == null)
                    {
                        continue;
                    }
                    //check if instruction is valid for update - ignore Licensed and Enabled
                    var hosts = i.TargetHosts.Split(';')
                            .Select(th => Tuple.Create(th.Split(':')[0], th.Split(':')[1]));
                    var d = hosts.Where(thp => thp.Item1 == destToDis.TargetHost && thp.Item2 == destToDis.TargetPort);
                    if (d.Count() > 0)
                    {
                        i.IsLicensed = allowLicense;
                        session.Update(i);
                        updateItems++;
                    }
                }
            }

            return updateItems;
        }

        public IList<RouteInstruction> GetRouteDestinations()
        {
            IList<RouteInstruction> res = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                res = GetRouteDestinations(session);
            }
            return res;
        }
        /// <summary>
        /// Returns every route instruction, with no enabled or licensed filter.
        /// </summary>
        public IList<RouteInstruction> GetRouteDestinations(ISession session)
        {
            var q = session.QueryOver<RouteInstruction>();
            return q.List();
        }

    }
}
