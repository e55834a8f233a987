/*
 * Stores, updates, deletes and queries license-denial records for one customer through NHibernate
 * sessions opened with that customer's name. Add is the entry point for a new denial: it drops
 * denials matched by the customer's exclusion rules, fills derived time-bucket fields, and saves
 * through either the base class or a session the caller supplies. When the customer's config
 * enables it, Add also records a license invitation for the denying user after checking that the
 * denial is eligible and not a duplicate. The other methods each open their own session and
 * transaction, except the UpdateRange overload that takes a session. The read side returns the
 * distinct error-type combinations and a sorted, optionally paged list of denials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;
using NHibernate.Linq;
using NHibernate.Criterion;
using NHibernate;
using BravaTia.Server.VO;
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using System.Threading.Tasks;
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using System.Threading;


namespace BravaTia.Server.DAL.Repositories
{
    public partial class DenialRepository : RepositoryBase<Denial,int?>
    {
        /// <summary>
        /// Customer key used for every session opened here and for the CustomerMapper lookups of
        /// exclusion rules and config.
        /// </summary>
        private string _customerName;

        /// <summary>
        /// Passes the customer name and a DenialID key selector to RepositoryBase, and keeps the
        /// name for this class's own session and config lookups.
        /// </summary>
        public DenialRepository(string custName)
            : base(custName, (denial) => denial.DenialID)
        {
            _customerName = custName;
        }
      
        /// <summary>
        /// Lowercases the workstation name before a save, so a value such as "WS-12" is stored as
        /// "ws-12". WorkstationName must be non-null, because ToLower on null throws.
        /// </summary>
        protected override void BeforeAddOrUpdate(Denial denial)
        {
            denial.WorkstationName = denial.WorkstationName.ToLower();
        }

        /// <summary>
        /// Saves one denial and may then queue a reservation invitation. A null dbSession makes the
        /// base class do the save. Otherwise the caller's session is used, and the caller owns its
        /// transaction and flush. licensesInDb is used only by the component check and may be null.
        /// </summary>
        public void Add(ISession dbSession , Denial denial , IList<License> licensesInDb)
        {
             if (Exclude(denial))
             {

                // Excluded denials are never saved. DenialID is set to -1 so the caller can tell
                // this denial was skipped and not stored.
                PluginLogger.Instance().InfoFormat("Denial is excluded. not adding denial to DB");
                denial.DenialID = -1;
                return;
             }
            // The bucket fields are all taken from ActionTimeUtc, so it must be set before Add is
            // called.
            denial.DenialHourDateUTC = BravaTia.Shared.Tools.GetHour(denial.ActionTimeUtc);
            denial.DenialMonthDateUTC = BravaTia.Shared.Tools.FirstDayOfMonth(denial.ActionTimeUtc);
            denial.DenialWeekDateUTC = BravaTia.Shared.Tools.FirstDayOfWeek(denial.ActionTimeUtc);
            // DateTime.Hour gives 0 to 23. For example, an action at 14:35 UTC stores 14.
            denial.DenialHourInDayUTC = denial.ActionTimeUtc.Hour;
            if (dbSession == null)
            {
                AddInternal(denial);
            }
            else
            {
                // This path bypasses AddInternal, so it runs the lowercase hook itself before
                // Save.
                BeforeAddOrUpdate(denial);
                dbSession.Save(denial);
            }
               
            // The invitation step runs after either save path, and only when this customer's
            // config flag is true.
            if (Logic.CustomerMapper.Map[_customerName].Config.GetBool("notify_denied_license_available"))
            {
                if (IsValidForReservation(denial, licensesInDb))
                {
                    _logger.Info("Inserting denial details to reservations table");
                    LicenseInvitationRepository licenseInvitationRepository =
                        new LicenseInvitationRepository(_customerName);
                    // Available is the character '0' and not a number. A null denial LicenseType
                    // becomes the default value of its type through GetValueOrDefault.
                    LicenseInvitation reservationInDb = new LicenseInvitation
                    {
                        Available = '0',
                        InsertDate = DateTime.UtcNow,
                        FeatureName = denial.FeatureName,
                        Vendor = denial.Vendor,
                        Version = denial.Version,
                        LicenseType = denial.LicenseType.GetValueOrDefault(),
                        AdditionalKey = denial.AdditionalKey,
                        ParentServer = denial.LicenseServer,
                        ReservingUser = denial.DenialUser
                    };

                    // Checks for an existing invitation first, so a user who keeps being denied
                    // the same feature gets only one invitation. The invitation is added with the
                    // same dbSession, which may be null.
                    if (licenseInvitationRepository.HasDuplicates(reservationInDb))
                        _logger.InfoFormatEx($"Invitation of feature: {denial.FeatureName} for user: {denial.DenialUser?.UserName} already exists in DB and a new one will not be inserted to DB");
                    else
                        licenseInvitationRepository.Add(dbSession, reservationInDb);
                }
            }
        }

      
        /// <summary>
        /// True when any exclusion rule for this customer matches the denial, and false for an
        /// empty rule list. A rule applies when its LicenseServerID is 0, which matches every
        /// server, or when it equals the denial's server ID. The rule then matches if its major
        /// error code equals the denial's, or if either error message contains the other, ignoring
        /// case. Only the containing side is trimmed. For example, the rule text "license expired"
        /// matches the denial text "  License Expired for feat" in the first direction.
        /// </summary>
        private bool Exclude(Denial denial)
        {
            
           // Because the || short-circuits, a rule with LicenseServerID 0 never reads
           // denial.LicenseServer.
           return Logic.CustomerMapper.Map[_customerName].ExcludeDenialList.Any(ed=> (ed.LicenseServerID == 0 || ed.LicenseServerID == denial.LicenseServer.ID) && 
                                (
                                  (ed.DenialMajorErr != null && ed.DenialMajorErr == denial.DenialMajorErr)||
                                  (!string.IsNullOrEmpty(ed.DenialErrorMsg) && 
                                     !string.IsNullOrEmpty(denial.DenialErrorMsg) && 
                                     (denial.DenialErrorMsg.Trim().ToLower().Contains(ed.DenialErrorMsg.ToLower()) || 
                                     ed.DenialErrorMsg.Trim().ToLower().Contains(denial.DenialErrorMsg.ToLower())) )

                                )
                            );
        }

        /// <summary>
        /// A denial qualifies only if its type is automatic, its Status is null, TrueDenial or
        /// Unknown, and it is not a denial of a package component. Any exception is logged and
        /// swallowed, and the current isValid is returned. That value stays true if the throw comes
        /// before the first assignment.
        /// </summary>
        private bool IsValidForReservation(Denial denial , IList<License> licensesInDb)
        {
            bool isValid = true;
            try
            {
                 // Any other status, or any non-automatic type, rejects the denial here, and the
                 // component check is skipped.
                 isValid = (denial.DenialType == BravaTia.Shared.Public.Enums.DenialType.automatic &&
                                   (denial.Status == null || denial.Status == Enums.DenialStatus.TrueDenial || denial.Status == Enums.DenialStatus.Unknown));

                 if (isValid)
                 {
                     isValid = !IsDenialOfComponent(denial, licensesInDb);
                 }

                 if (!isValid)
                 {
                     _logger.Info(string.Format("Denial is not valid for reservation (either FALSE deny or a package component...). Not Inserting denial details to reservations table. denial:[{0}] ", denial));
                 }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error checking if denial {0} is valid for reservation", denial),ex);
            }

            return isValid;
        }

        /// <summary>
        /// Returns false when licenses is null. Otherwise the licenses are filtered by exact,
        /// case-sensitive Name and Vendor. Version and AdditionalKey narrow the filter only when
        /// the denial has values for them. The denial counts as a component denial when no
        /// remaining license has a PackageID of null or 0.
        /// </summary>
        private bool IsDenialOfComponent(Denial denial , IList<License> licenses)
        {
            bool isDenialOfComponent = false;

            if (licenses != null)
            {
                var denialCheckOutList = licenses.Where(l => l.Name.Equals(denial.FeatureName) && l.Vendor.Equals(denial.Vendor));
                if (!string.IsNullOrEmpty(denial.Version))
                {
                    denialCheckOutList = denialCheckOutList.Where(l => l.Version == denial.Version);
                }
                if (!string.IsNullOrEmpty(denial.AdditionalKey))
                {
                    denialCheckOutList = denialCheckOutList.Where(l => l.AdditionalKey == denial.AdditionalKey);
                }
                 // Only a license with no package (PackageID null or 0) proves the feature is
                 // standalone. For example, matches with PackageIDs {5, 7} give true, and {5,
                 // null} gives false. No matching license at all also gives true, because Any over
                 // an empty set is false.
                 isDenialOfComponent = !denialCheckOutList.Any(l =>(l.PackageID == null ? true:(l.PackageID == 0)));

                  if (isDenialOfComponent)
                  {
                      _logger.InfoFormat("Denial is related to component:{0}",denial.FeatureName);
                  }
 

            }

            return isDenialOfComponent;
        }

      
       
        /// <summary>
        /// Attaches the denial to a new session and commits it at once. If Update or Commit throws,
        /// the transaction is disposed without a commit, which rolls it back in NHibernate.
        /// </summary>
        public void Update(Denial denial)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            using (ITransaction transaction = session.BeginTransaction())
            {
                session.Update(denial);
                transaction.Commit();
            }
        }


        /// <summary>
        /// Updates the whole list in one transaction, so either all updates commit or none do.
        /// </summary>
        public void UpdateRange(IList<Denial> denialsList)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            using (ITransaction transaction = session.BeginTransaction())
            {
               
                UpdateRange(denialsList, session);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Sets the STATUS column of the listed rows to ServerJumpFalse in a single SQL statement,
        /// without loading any entities. Denial objects already loaded elsewhere keep their old
        /// Status in memory.
        /// </summary>
        public void UpdateDenialsAsServerJumpFalse(List<int> denialsList)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            using (ITransaction transaction = session.BeginTransaction())
            {

                // The table name is joined into the string from a constant. The status and the IDs
                // go in as bound parameters.
                var sqlQuery = session.CreateSQLQuery("Update " + Tables.JALDEREN_DENIALS + " set STATUS = :serverJumpStatus where ID in ( :entityid ) ");
                sqlQuery.SetEnum("serverJumpStatus", BravaTia.Server.Enums.DenialStatus.ServerJumpFalse);
                // SetParameterList expands the ID list into the IN clause, one bound parameter for
                // each ID.
                sqlQuery.SetParameterList("entityid", denialsList);
                sqlQuery.ExecuteUpdate();

                transaction.Commit();
            }
        }

        /// <summary>
        /// Only queues updates on the given session. The caller must begin and commit the
        /// transaction.
        /// </summary>
        public void UpdateRange(IList<Denial> denialsList , ISession session)
        {
            foreach (var denial in denialsList)
            {
                session.Update(denial);
            }
            
        }

        /// <summary>
        /// Deletes one denial in its own committed transaction. The entity must carry its DenialID
        /// so NHibernate can find the row.
        /// </summary>
        public void Remove(Denial denial)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            using (ITransaction transaction = session.BeginTransaction())
            {
                session.Delete(denial);
                transaction.Commit();
            }
        }

         /// <summary>
         /// Bulk-deletes every denial row with a single LINQ DML statement and returns the number
         /// of rows affected. The token is a default CancellationToken, so neither the delete nor
         /// the commit can be cancelled.
         /// </summary>
         public async Task<int> DeleteAll()
        {
            int result = 0;
            var token = new CancellationToken();
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            using (ITransaction transaction = session.BeginTransaction())
            {
                result = await session.Query<Denial>().DeleteAsync(token);
                await transaction.CommitAsync(token);
            }
            return result;
        }

        /// <summary>
        /// NHibernate Get returns null when no row has this ID. The session is closed on return, so
        /// any lazy association on the result can no longer be loaded.
        /// </summary>
        public Denial GetById(int denialID)
        {
              using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
              {
                  return session.Get<Denial>(denialID);
              }
        }

      


      

      


        /// <summary>
        /// Returns one entry for each distinct combination of major code, minor code, message and
        /// category found in the denials table.
        /// </summary>
        public List<DenialMessagTypes> GetDenialTypes()
        {
            var denialTypes = new List<DenialMessagTypes>();
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                // Each projected row is an object array in the order the properties are added. The
                // index casts depend on that order, and the int casts fail on a null column value.
                foreach (var dt in session
                                .QueryOver<Denial>()
                                .Select(Projections.Distinct(Projections.ProjectionList()
                                .Add(Projections.Property<Denial>(x => x.DenialMajorErr))
                                .Add(Projections.Property<Denial>(x => x.DenialMinorErr))
                                .Add(Projections.Property<Denial>(x => x.DenialErrorMsg))
                                .Add(Projections.Property<Denial>(x => x.DenialCategory))))
                                .List<object[]>().Select(r => new DenialMessagTypes { MajorError = (int)r[0], MinorError = (int)r[1], ErrMessage = (string)r[2], DenialCategory = (BravaTia.Shared.Public.Enums.DenialCategory)r[3] }))
                {
                    denialTypes.Add(dt);
                }
            }

            return denialTypes;
        }
        /// <summary>
        /// Adds ORDER BY clauses to the query in the order the names appear in pagingData.Sort, all
        /// in the same direction. Names not listed are ignored silently. The four alias locals are
        /// never assigned. QueryOver reads only their names from the lambdas, so those names must
        /// match the aliases used when the query was built.
        /// </summary>
        private void SortDenials(NHibernate.IQueryOver<BravaTia.Server.DAL.Domain.Denial, BravaTia.Server.DAL.Domain.Denial> query, BravaTia.Server.VO.PagingData pagingData)
        {
            BravaTia.Server.DAL.Domain.Denial denialAlias = null;
            BravaTia.Server.DAL.Domain.User userAlias = null;
            BravaTia.Server.DAL.Domain.LicenseServer serverAlias = null;
            BravaTia.Server.DAL.Domain.Group groupAlias = null;

            // 1 means ascending and 2 means descending. A null or blank Direction keeps ascending.
            int sortOrder = 1;
            var sortCols = pagingData.Sort;

            if ((pagingData.Direction != null) && (pagingData.Direction.Trim() != ""))
            {
                // The value is compared after trimming and lowercasing, so " ASC " is ascending.
                // Any other non-blank value, such as "down", gives descending.
                if (pagingData.Direction.Trim().ToLower() == "asc")
                {
                    sortOrder = 1;
                }
                else
                {
                    sortOrder = 2;
                }
            }
            if (sortCols != null)
            {
                foreach (var sort in sortCols)
                {
                    // Each column is accepted in its snake_case and its PascalCase form. Matching
                    // is case-sensitive after the trim, so "USER_NAME" matches no case.
                    switch (sort.Trim())
                    {
                        // User columns sort through the joined user alias, not through the denial
                        // itself.
                        case "user_name":
                        case "UserName":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => userAlias.UserName).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => userAlias.UserName).Desc();
                            }
                            break;
                        case "firstname":
                        case "FirstName":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => userAlias.FirstName).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => userAlias.FirstName).Desc();
                            }
                            break;
                        case "lastname":
                        case "LastName":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => userAlias.LastName).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => userAlias.LastName).Desc();
                            }
                            break;
                        case "email":
                        case "Email":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => userAlias.Email).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => userAlias.Email).Desc();
                            }
                            break;
                        // Group name comes from the joined group alias.
                        case "user_group":
                        case "UserGroupName":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => groupAlias.GroupName).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => groupAlias.GroupName).Desc();
                            }
                            break;
                        case "workstation":
                        case "WorkstationName":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.WorkstationName).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.WorkstationName).Desc();
                            }
                            break;
                        // Sorting by denial time uses the raw ActionTimeUtc, not the derived hour,
                        // week or month buckets.
                        case "denial_time":
                        case "DenialTime":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.ActionTimeUtc).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.ActionTimeUtc).Desc();
                            }
                            break;
                        // Server sort uses the description on the joined license server, not its
                        // ID.
                        case "server":
                        case "ServerDescription":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => serverAlias.Description).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => serverAlias.Description).Desc();
                            }
                            break;
                        case "host_name":
                        case "LMHostName":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.LMHostName).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.LMHostName).Desc();
                            }
                            break;
                        case "port":
                        case "LMPortNumber":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.LMPortNumber).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.LMPortNumber).Desc();
                            }
                            break;
                        case "feature":
                        case "FeatureName":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.FeatureName).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.FeatureName).Desc();
                            }
                            break;
                        case "vendor":
                        case "Vendor":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.Vendor).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.Vendor).Desc();
                            }
                            break;
                        case "err_msg":
                        case "ErrorMsg":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.DenialErrorMsg).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.DenialErrorMsg).Desc();
                            }
                            break;
                        case "major_err":
                        case "MajorErrorCode":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.DenialMajorErr).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.DenialMajorErr).Desc();
                            }
                            break;
                        case "minor_err":
                        case "MinorErrorCode":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.DenialMinorErr).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.DenialMinorErr).Desc();
                            }
                            break;
                        case "category":
                        case "Category":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.DenialCategory).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.DenialCategory).Desc();
                            }
                            break;
                        case "license_type":
                        case "LicenseType":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.LicenseType).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.LicenseType).Desc();
                            }
                            break;

                        case "additional_key":
                        case "AdditionalKey":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.AdditionalKey).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.AdditionalKey).Desc();
                            }
                            break;

                        case "num_of_licenses":
                        case "NumOfLicenses":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.NumOfLicenses).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.NumOfLicenses).Desc();
                            }
                            break;

                        case "version":
                        case "Version":
                            if (sortOrder == 1)
                            {
                                query.OrderBy(x => denialAlias.Version).Asc();
                            }
                            else
                            {
                                query.OrderBy(x => denialAlias.Version).Desc();
                            }
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// Returns denials that match the request, in a read-only session. Sorting applies whenever
        /// PagingData is present. Paging applies only when isExport is false, so an export returns
        /// every matching row in the requested order. A null request throws ArgumentNullException.
        /// </summary>
        public IList<Denial> GetDenialsPerPage(DenialsRequest request, bool isExport, List<int> deniedServersIds = null)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            IList<Denial> iRes = null;

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName,readOnly:true))
            {
                // The transaction is never committed. Disposing it only ends the read, since
                // nothing is written here.
                using (ITransaction trans = session.BeginTransaction())
                {
                
                    // deniedServersIds is passed through unchanged and may be null.
                    var query = BuildDenialsQuery(request, session, deniedServersIds, true);

                    if (request.BaseInfo.PagingData != null)
                    {
                        SortDenials(query, request.BaseInfo.PagingData);

                        if (!isExport)
                        {
                            // StartRecord is a zero-based row offset. For example, StartRecord 40
                            // with NumOfRecord 20 returns the 41st to the 60th matching rows.
                            query.Skip(request.BaseInfo.PagingData.StartRecord).Take(request.BaseInfo.PagingData.NumOfRecord);
                        }

                    }

                    // The list is fully loaded before the session closes, but lazy associations on
                    // the returned denials cannot be loaded afterwards.
                    iRes = query.List<BravaTia.Server.DAL.Domain.Denial>();
                    _logger.Debug("=======denial=======denial=======denial=======denial=======denial=======denial=======denial ");

                }
            }

            return iRes;
        }
 

        
    }
}
