/*
 * Saves, updates and queries license usage sessions (LicenseInUseHS) for one customer. Add and the
 * private Update clear, keep or default a session's project and group data, depending on whether
 * project billing and groups billing are licensed, and then write through an NHibernate session
 * that the caller supplies. CloseSessions can replace the user with a general placeholder when
 * privacy settings require it, stamps the end time on the newest project usage, updates each
 * session and trims its idle-time end. The query methods open their own sessions and return open
 * sessions per server, one open session by license name, server description and handle, or slim
 * usage rows for a user and workstation.
 */
namespace BravaTia.Server.DAL.Repositories
{
    using Domain;
    using log4net;
    using NHibernate.Criterion;
    using NHibernate.Linq;
    using NHibernate.Transform;
    using global::SeltaNo.DbCore.HqlLayer;
    using BravaTia.Server.Logic;
    using BravaTia.Server.Logic.Licensing;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        public const string EMPTY_PRODUCT = "BRAVATIA_EMPTY";

        /// <summary>
        /// Passes the customer name to the base class, along with a selector that uses the entity's
        /// ID as the repository key.
        /// </summary>
        public LicenseInUseRepository(string custName) : base(custName, (item) => item.ID)
        {
        }

        public void Add(NHibernate.ISession session, LicenseInUseHS licenseInUse)
        {
            // Subtracts the Millisecond component from both start times, so 10:00:05.731 is stored
            // as 10:00:05.000.
            licenseInUse.LmStartTime = licenseInUse.LmStartTime.AddMilliseconds(-licenseInUse.LmStartTime.Millisecond);
            licenseInUse.StartTime = licenseInUse.StartTime.AddMilliseconds(-licenseInUse.StartTime.Millisecond);

            if (BravaTiaLicensingManager.Instance(CustomerName).IsProjectBillingLicensed)
            {
                // If custom project selection tool is enabled then project is inserted at license server start. Otherwise is null.
                var customerInfo = CustomerMapper.Map[SessionProducer.CustomerOfSession(session)];
                // A missing config entry counts as false, so the project lists stay exactly as the
                // caller set them.
                var useProjectTool = customerInfo.Config.GetBool("use_project_select_tool_at_agent", false);
                if (useProjectTool)
                {
                    // A project the caller set is kept; only a null project falls back to the
                    // user's default, which needs LicenseUser to be non-null.
                    if (licenseInUse.LicenseProject == null)
                    {
                        licenseInUse.LicenseProject = licenseInUse.LicenseUser.DefaultProject;
                    }

                    if (licenseInUse.LicenseProject != null)
                    {
                        // Replaces any existing UsedProjects with one usage that starts at the
                        // already trimmed StartTime; if there is still no project, UsedProjects is
                        // left unchanged.
                        licenseInUse.UsedProjects = new List<ProjectUsage>
                        {
                            new ProjectUsage { Project = licenseInUse.LicenseProject, UsageSession = licenseInUse, StartDateUTC = licenseInUse.StartTime }
                        };
                    }
                }

            }
            else
            {
                // The error is logged only when project data is really being discarded; the
                // clearing below happens either way.
                if (licenseInUse.LicenseProject != null || (licenseInUse.UsedProjects != null && licenseInUse.UsedProjects.Count > 0))
                {
                    _logger.Error("Project billing is not licensed. Project data will not be saved");
                }
                licenseInUse.LicenseProject = null;
                licenseInUse.UsedProjects = null;
            }

            if (BravaTiaLicensingManager.Instance(CustomerName).IsGroupsBillingLicensed)
            {
                if (licenseInUse.LicenseGroup == null)
                {
                    // A session with no group takes the user's default group, which may also be
                    // null.
                    licenseInUse.LicenseGroup = licenseInUse.LicenseUser.DefaultGroup;
                }
                else
                {
                    _logger.InfoFormat("Group billing is licensed but session has predefined group: {0} and will not be set to its default: {1}", licenseInUse.LicenseGroup.GroupName, licenseInUse.LicenseUser.DefaultGroup != null ? licenseInUse.LicenseUser.DefaultGroup.GroupName : "Empty");
                }
            }
            else
            {
                // Without a groups license every session ends up in the everyone group; the error
                // is logged only when a different group was set.
                var everyoneGroup = GroupRepository.BravaTiaEveryoneGroup;
                if (licenseInUse.LicenseGroup != null && licenseInUse.LicenseGroup.ID != everyoneGroup.ID)
                {
                    _logger.Error("Groups billing is not licensed. Groups data will not be saved");
                }
                licenseInUse.LicenseGroup = everyoneGroup;
            }

            // Save only queues the insert on the session; committing or flushing is up to the
            // caller.
            session.Save(licenseInUse);
        }

        public void CloseSessions(NHibernate.ISession session, HashSet<LicenseInUseHS> licenseInUseHSList)
        {
            string userPrivacyMode = CustomerMapper.Map[CustomerName].Config.Get("user_privacy_mode");
            // The value is trimmed and lower-cased before it is compared, so " TRUE " turns
            // privacy mode on, while a missing or any other value turns it off.
            bool userPrivacyModeEnabled = userPrivacyMode != null && userPrivacyMode.Trim().ToLower() == "true";

            // This must run before the loop so that the anonymized user is what gets written by
            // session.Update.
            ValidateBeforeClose(userPrivacyModeEnabled, licenseInUseHSList);

            foreach (var licenseInUse in licenseInUseHSList)
            {
                if (licenseInUse.UsedProjects != null && licenseInUse.UsedProjects.Count > 0)
                {   // SessionClosed event is always affected at the last used project. The last used project is the one with the latest start time
                    // With usages that start at 09:00 and 11:00, only the 11:00 usage gets
                    // EndDateUTC; earlier usages keep their stored end times.
                    var affectedProjectUsage = licenseInUse.UsedProjects.OrderByDescending(up => up.StartDateUTC).First();
                    affectedProjectUsage.EndDateUTC = licenseInUse.EndTime;
                }

                // The update is registered before the idle-time trim, which goes through a
                // separate repository using this session's ID and EndTime.
                session.Update(licenseInUse);

                TrimIdleTimeEnd(session, licenseInUse);
            }
        }

        private void ValidateBeforeClose(bool userPrivacyMode, HashSet<LicenseInUseHS> licenseInUseHSList)
        {
            // Either the customer's privacy flag or the application-wide setting is enough to
            // anonymize every session in the set.
            if (userPrivacyMode || Properties.Settings.Default.enforce_german_privacy_laws)
            {
                // Each session gets its own new User(0, "GeneralUser") instance; ToList is needed
                // because HashSet has no ForEach.
                licenseInUseHSList.ToList().ForEach(li => li.LicenseUser = new User(0, "GeneralUser"));
            }
        }

        private void Update(LicenseInUseHS licenseInUseHS, NHibernate.ISession session)
        {
            // Mirrors the unlicensed branches of Add, but when billing is licensed it applies no
            // default project or group.
            if (!BravaTiaLicensingManager.Instance(CustomerName).IsProjectBillingLicensed)
            {
                // Only LicenseProject triggers the error log here; UsedProjects is cleared without
                // being checked.
                if (licenseInUseHS.LicenseProject != null)
                {
                    _logger.Error("Project billing is not licensed. Project data will not be saved");
                }
                licenseInUseHS.LicenseProject = null;
                licenseInUseHS.UsedProjects = null;
            }

            if (!BravaTiaLicensingManager.Instance(CustomerName).IsGroupsBillingLicensed)
            {
                var everyoneGroup = GroupRepository.BravaTiaEveryoneGroup;
                if (licenseInUseHS.LicenseGroup != null && licenseInUseHS.LicenseGroup.ID != everyoneGroup.ID)
                {
                    _logger.Error("Groups billing is not licensed. Groups data will not be saved");
                }
                licenseInUseHS.LicenseGroup = everyoneGroup;
            }

            session.Update(licenseInUseHS);
        }

        private void TrimIdleTimeEnd(NHibernate.ISession session, LicenseInUseHS licenseInUseHS)
        {
            try
            {
                SessionIdleTimeRepository licenseInUseIdle = new SessionIdleTimeRepository(CustomerName);
                // ID.Value and EndTime.Value throw when either is null; the empty catch swallows
                // that and any repository failure, so closing continues for the other sessions.
                licenseInUseIdle.TrimIdleTimeEnd(licenseInUseHS.ID.Value, licenseInUseHS.EndTime.Value);
            }
            catch { }
        }

        public void Update(LicenseInUseHS licenseInUse)
        {
            // Commit runs only if Update returns normally; if it throws, the transaction is
            // disposed without being committed.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (var transaction = session.BeginTransaction())
                {
                    Update(licenseInUse, session);

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Updates idle time values but doesn't change "IdleTimeout" value.<br></br>
        /// "IdleTimeout" value will change based on notifications and is not part of HQL UPDATE query.
        /// </summary>
        /// <returns>Number of rows affected</returns>
        public int UpdateIdleTime(int licenseInUseId, double? currentIdleTime, double? idleTime)
        {
            // The HQL update writes only the two idle columns and bypasses the entity, so
            // IdleTimeout and all other columns keep their values.
            HqlTable<LicenseInUseHS> liusTable = Hql.Table<LicenseInUseHS>();

            var hqlUpdate = Hql
            .Update<LicenseInUseHS>(liusTable,
                Hql.Equal(liusTable.Column(item => item.ID), licenseInUseId))
            .Set(m => m.CurrentIdleTime, currentIdleTime)
            .Set(m => m.IdleTime, idleTime);

            // The delegate is deferred; PerformOperation supplies the session, and the result is
            // the affected row count, which is 0 when the ID does not exist.
            Func<NHibernate.ISession, int> query = session => session.ExecuteUpdate(hqlUpdate);

            return PerformOperation(query);
        }

        public LicenseInUseHS GetById(int licenseInUseID)
        {
            LicenseInUseHS licenseInUseHS = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                // Get returns null when no row has this ID, and the session is disposed before the
                // entity is returned.
                licenseInUseHS = session.Get<LicenseInUseHS>(licenseInUseID);
            }

            return licenseInUseHS;
        }

        public List<int> GetLicensesInUseIDsWithNoEndTimeCandidatePerServer(LicenseServer server)
        {
            List<int> result = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                // Keeps only sessions whose EndTime and EndTimeCandidate are both unset and whose
                // parent license belongs to the given server; the ID projection is declared at the
                // joined license level.
                var currentOpenLicensesInUse = session.QueryOver<LicenseInUseHS>()
                    .Where(lu => lu.EndTime == null)
                    .Where(lu => lu.EndTimeCandidate == null)
                    .JoinQueryOver(l => l.ParentLicense)
                        .Select(lu => lu.ID)
                        .Where(ll => ll.ParentServer == server);

                result = currentOpenLicensesInUse.List<int>().ToList();
            }

            return result;
        }

        public async Task<List<int>> GetLicensesInUseIDsWithNoEndTimeCandidatePerServerAsync(LicenseServer server)
        {
            IList<int> currentOpenLicensesInUse = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                var currentOpenLicensesInUse1 = session.QueryOver<LicenseInUseHS>()
                    .Where(lu => lu.EndTime == null)
                    .Where(lu => lu.EndTimeCandidate == null)
                    .JoinQueryOver(l => l.ParentLicense)
                        .Select(lu => lu.ID)
                        .Where(ll => ll.ParentServer == server);

                // The await stays inside the using block, so the session remains open until the
                // rows have arrived.
                currentOpenLicensesInUse = await currentOpenLicensesInUse1.ListAsync<int>();
            }

            return currentOpenLicensesInUse.ToList();
        }

        public IList<LicenseInUseHS> GetLicensesInUsePerServer(LicenseServer server, bool includeUsedProjects = false)
        {
            IList<LicenseInUseHS> licensesInUse = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                var query = session.QueryOver<LicenseInUseHS>();
                if (includeUsedProjects)
                {
                    // The eager fetch repeats the root rows once per used project; the
                    // transformer folds them back into one entity each.
                    query.Fetch(liu => liu.UsedProjects).Eager();
                    query.TransformUsing(Transformers.DistinctRootEntity);
                }
                // Unlike the ID queries above, sessions that already have an EndTimeCandidate are
                // still returned here; only EndTime must be null.
                query.Where(lu => lu.EndTime == null)
                    .JoinQueryOver(l => l.ParentLicense)
                        .Where(ll => ll.ParentServer == server);

                licensesInUse = query.List();
                // The parent license's version is copied onto each returned entity while the
                // session is still open; ToList only copies the list, so the entities themselves
                // change.
                licensesInUse.ToList().ForEach(liu => liu.LicenseVersion = liu.ParentLicense.Version);
            }

            return licensesInUse;
        }

        public LicenseInUseHS GetByNameServerHandle(string name, string server, int handle)
        {
            LicenseInUseHS licenseInUseHS = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {

                try
                {
                    // The match needs the handle, a null EndTime, the parent license name, and the
                    // description of that license's server.
                    var licenseAlias = session.QueryOver<LicenseInUseHS>()
                        .Where(l => l.Handle == handle)
                        .And(l => l.EndTime == null)
                        .JoinQueryOver(l => l.ParentLicense)
                            .Where(ll => ll.Name == name)
                            .JoinQueryOver(ll => ll.ParentServer)
                                .Where(lll => lll.Description == server);

                    // If more than one row matches, SingleOrDefault throws; the catch then logs at
                    // Info and returns null, the same result as no match.
                    licenseInUseHS = licenseAlias.SingleOrDefault<LicenseInUseHS>();
                }
                catch (Exception exp)
                {
                    _logger.Info("Error retrieving: " + name + " on server: " + server + " with handle: " + handle, exp);
                    licenseInUseHS = null;
                }
            }
            return licenseInUseHS;
        }

        public IList<SlimServerUsage> GetByServersWorkstationUserID(List<int> licenses, int userID, string workstation,
            DateTime dateRangeStart, DateTime dateRangeEnd)
        {            
            IList<SlimServerUsage> licenseInUseHSList = null;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName, true))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        LicenseInUseHS usageAlias = null;
                        License parentLicenseAlias = null;
                        // The first step collects only IDs: user, workstation, StartTime inside
                        // the inclusive range at both ends, and a parent license ID contained in
                        // the given list.
                        var ids = session.QueryOver<LicenseInUseHS>(() => usageAlias)
                            .JoinAlias(() => usageAlias.ParentLicense, () => parentLicenseAlias)
                           .Where(() => usageAlias.LicenseUser.ID == userID &&
                                        usageAlias.Workstation == workstation &&
                                        dateRangeStart <= usageAlias.StartTime &&
                                        dateRangeEnd >= usageAlias.StartTime &&
                                        parentLicenseAlias.ID.IsIn(licenses))
                           .SelectList(list => list.Select(y => y.ID))
                           .List<int>();

                        // The second step projects the collected IDs into SlimServerUsage rows; no
                        // matches gives an empty list. The transaction is never committed, because
                        // both steps only read.
                        licenseInUseHSList = session.Query<LicenseInUseHS>()
                            .Where(licenseInUseHS => ids.Contains(licenseInUseHS.ID.Value))
                            .Select(licenseInUseHS => new SlimServerUsage
                            {
                                StartTime = licenseInUseHS.StartTime,
                                ServerName = licenseInUseHS.ServerName,
                                ServerPort = licenseInUseHS.ServerPort
                            }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the error is logged with the user and workstation, and the method
                // returns null instead of a list.
                _logger.Error(string.Format("Error getting usage by servers list for: userID={0}, workstation={1}", userID, workstation), ex);
            }

            return licenseInUseHSList;
        }
    }
}
