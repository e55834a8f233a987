/*
 * Stores and reads option-file records in one customer's database through NHibernate sessions from
 * SessionProducer. Methods with no session parameter open their own session, and most of them also
 * open a transaction and commit it. Overloads that take an ISession leave flushing and committing
 * to the caller. With initProxies set, reads load the HostGroups and Groups collections, and each
 * member's Computers or Users, before the session closes, so callers can walk them afterwards.
 * Other methods derive data: feature names from the license inventory, valid keyword sets from
 * license procurements, and bulk updates of flags, text and CRC.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.DbCore.HqlLayer;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// The class keeps no session between calls. Each call resolves the database again from
    /// CustomerName, so changing that public field redirects all later calls.
    /// </summary>
    public class OptionFileRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(OptionFileRepository));

        /// <summary>
        /// Passed to SessionProducer.Instance.OpenSession by every method that opens its own
        /// session.
        /// </summary>
        public string CustomerName;

        public OptionFileRepository(string custName)
        {
            this.CustomerName = custName;
        }

        /// <summary>
        /// Adds an entry to the optionfile table
        /// </summary>
        /// <param name="optFile">Option file to be added</param>
        public void Add(OptionFile optFile)
        {
            // Nothing is caught here, so a failed save or commit reaches the caller. If Commit is
            // not reached, disposing the transaction rolls it back.
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Save(optFile);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Adds an entry to the optionfile table
        /// </summary>
        /// <param name="optFile">Option file to be added</param>
        public void Add(OptionFile optFile, NHibernate.ISession session)
        {
            // Saves only into the caller's session. The row is written when the caller flushes or
            // commits.
            session.Save(optFile);
        }

        /// <summary>
        /// Updates an entry in the optionfile table
        /// </summary>
        /// <param name="optFile">Option file to be updated</param>
        public void Update(OptionFile optFile)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Update(optFile);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Updates an entry in the optionfile table
        /// </summary>
        /// <param name="optFile">Option file to be updated</param>
        public void Update(OptionFile optFile, NHibernate.ISession session)
        {
            // Nothing is flushed here; the caller's commit writes the change.
            session.Update(optFile);
        }

        /// <summary>
        /// Removes an entry from the optionfile table
        /// </summary>
        /// <param name="optFile">Option file to be removed</param>
        public void Remove(OptionFile optFile)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Native SQL deletes by ID alone, so only optFile.ID is read. The entity is
                    // never loaded, and NHibernate cascades mapped on OptionFile do not run.
                    var query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_FILES + " WHERE ID = :optfileid");
                    query.SetInt32("optfileid", optFile.ID);
                    query.ExecuteUpdate();                    
                    // If ExecuteUpdate throws, Commit is skipped and the delete is rolled back
                    // when the transaction is disposed.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Retrieves all option files
        /// </summary>
        /// <returns>Option files retrieved</returns>
        public IList<OptionFile> GetAll()
        {
            IList<OptionFile> OptFileList = null;

            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // HQL with no filter, so every option file of this customer is returned.
                string query = "from OptionFile o";

                OptFileList = session.CreateQuery(query).List<OptionFile>();

                if (OptFileList != null)
                {
                    foreach (OptionFile optFile in OptFileList)
                    {
                        // Runs while the session is still open, because lazy collections can no
                        // longer load once the using block disposes it. This costs extra queries
                        // for every file.
                        InitOptionFileProxies(optFile);
                    }
                }
            }

            return OptFileList;
        }

        /// <summary>
        /// Get all option files that are enabled and their license server is enabled too (returns the easy to compare data only)
        /// </summary>
        /// <returns>list of options files</returns>
        internal IList<OptionFileDetails> GetOptionsFilesForMonitoring()
        {
            IList<OptionFileDetails> OptFileList = null;

            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Projects only ID, UpdateTime and EnableAutoUpdate, so no OptionFile entities
                    // are loaded. Because of the filter, EnableAutoUpdate is '1' in every result.
                    // The ParentServer.Enabled condition makes the query join the license server.
                    OptFileList = session.Query<OptionFile>().Where(optionsFiles => optionsFiles.EnableAutoUpdate == '1' && optionsFiles.ParentServer.Enabled == '1').Select(optionsFiles => new OptionFileDetails() { OptFileID = optionsFiles.ID, UpdateTime = optionsFiles.UpdateTime, EnableAutoUpdate = optionsFiles.EnableAutoUpdate }).ToList();
                }
            }

            return OptFileList;
        }

        /// <summary>
        /// Retrieves all option files that are pointing to enabled license managers
        /// </summary>
        /// <returns>Option files retrieved</returns>
        public IList<OptionFile> GetOptionFilesForEnabledLMs(List<int> deniedServers)
        {
            IList<OptionFile> OptFileList = null;

            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // JoinQueryOver moves the query's restriction target to ParentServer. The later
                // s.ID and s.Enabled conditions therefore apply to the license server, not to the
                // option file.
                var query = session.QueryOver<OptionFile>()
                    .JoinQueryOver(o => o.ParentServer);
                // A null or empty list adds no restriction. For example, deniedServers {3, 7}
                // drops option files whose server ID is 3 or 7.
                if (deniedServers != null && deniedServers.Count > 0)
                {
                    query.WhereRestrictionOn(s => s.ID)
                        .Not.IsIn(deniedServers);
                }    
                query.Where(s => s.Enabled == '1');

                // Returns OptionFile root entities. Their collections are not initialised here, so
                // they can only be read while a session is open.
                OptFileList = query.List();
            }

            return OptFileList;
        }

        /// <summary>
        /// Retrieves a particular option file
        /// </summary>
        /// <param name="optFileID">Option file ID</param>
        /// <returns>Option file retrieved</returns>
        public OptionFile GetById(int optFileID, bool initProxies = false)
        {
            OptionFile OptFile = null;
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // When initProxies is true, the collections load inside this session before it is
                // disposed.
                OptFile = GetByID(optFileID, initProxies, session);
            }
            return OptFile;
        }

        public OptionFile GetByID(int optFileID, bool initProxies, NHibernate.ISession session)
        {
            OptionFile OptFile = null;
            // Get returns null when no row has this ID. In that case proxy loading is skipped and
            // null is returned.
            OptFile = session.Get<OptionFile>(optFileID);
            if (OptFile != null && initProxies)
            {
                InitOptionFileProxies(OptFile);
            }
            return OptFile;
        }

        /// <summary>
        /// Retrieves the option file of a license server and vendor
        /// </summary>
        /// <param name="server">License server</param>
        /// <param name="vendorName">Vendor name</param>
        /// <returns>Option file retrieved</returns>
        public OptionFile GetByServerVendor(LicenseServer server, string vendorName, bool initProxies = false)
        {
            OptionFile OptFile = null;
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // ParentServer is compared by entity identity. SingleOrDefault gives null when
                    // nothing matches and throws when more than one option file shares the server
                    // and vendor.
                    OptFile = session.QueryOver<OptionFile>()
                                     .Where(o => o.Vendor == vendorName)
                                     .And(o => o.ParentServer == server)
                                     .SingleOrDefault();

                    if (OptFile != null && initProxies)
                    {
                        InitOptionFileProxies(OptFile);
                    }
                }
            }

            return OptFile;
        }

        /// <summary>
        /// Instantiates the server's option fiel's proxies 
        /// </summary>
        /// <param name="optFile">Option file passed to be initialized</param>
        private void InitOptionFileProxies(OptionFile optFile)
        {
            // Each outer collection is loaded before its members are iterated for their inner
            // Users or Computers collections. This needs an open session.
            NHibernate.NHibernateUtil.Initialize(optFile.HostGroups);
            foreach (var group in optFile.HostGroups)
            {
                NHibernate.NHibernateUtil.Initialize(group.Computers);
            }
            NHibernate.NHibernateUtil.Initialize(optFile.Groups);
            foreach (var group in optFile.Groups)
            {
                NHibernate.NHibernateUtil.Initialize(group.Users);
            }
        }

        /// <summary>
        /// Gets all the features in the option file
        /// </summary>
        /// <param name="optFileID">Option file ID</param>
        /// <returns>List of option file features</returns>
        public IList<ProductResponse> GetFullFeaturesList(int optFileID)
        {
            IList<ProductResponse> OptFileFeature = null;

            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // Returns the distinct inventory feature names for the option file's license
                // server. The vendor is matched case-insensitively through LOWER on both sides,
                // and only rows with a null DATE_TO_UTC are kept. Table names are concatenated;
                // the option file ID is bound as a parameter.
                string queryString = @"SELECT DISTINCT NAME as FeatureName 
                                    FROM " + Tables.JALDEREN_LICENSE_INVENTORY + @" a
                                    INNER JOIN " + Tables.JALDEREN_OPTION_FILES + @" ON a.LICENSE_SERVER_ID = " + Tables.JALDEREN_OPTION_FILES + @".LICENSE_SERVER_ID AND LOWER(a.VENDOR) = LOWER(" + Tables.JALDEREN_OPTION_FILES + @".VENDOR)
                                    WHERE a.DATE_TO_UTC IS NULL AND " + Tables.JALDEREN_OPTION_FILES + @".ID = :optfileid";
                var query = session.CreateSQLQuery(queryString);
                query.SetInt32("optfileid", optFileID);
                // The column is typed as a string. The transformer copies the FeatureName alias
                // onto the ProductResponse property of that name and leaves other properties at
                // their defaults.
                query.AddScalar("FeatureName", NHibernate.NHibernateUtil.String)
                     .SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(ProductResponse)));
                OptFileFeature = query.List<ProductResponse>();
            }

            return OptFileFeature;
        }

        /// <summary>
        /// Request the feature valid keywords, the feature might not exist for the "linked licenses" OFs in which case only OF keywords are valid
        /// </summary>
        /// <param name="feature">feature</param>
        /// <param name="optFileID">option file</param>
        /// <returns>Object containing a set of valid keywords for the specified feature for the given optionfile</returns>
        public OptFileFeatureValidKeywordsResponse GetFeatureValidKeywords(string feature, int optFileID)
        {
            var retVal = new OptFileFeatureValidKeywordsResponse();

            // Keywords is created before any lookup, so callers get a non-null dictionary even
            // when an error is returned.
            retVal.Keywords = new Dictionary<string, HashSet<string>>();
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                var optionFile = session.QueryOver<OptionFile>().Where(o => o.ID == optFileID).SingleOrDefault();
                if (optionFile != null)
                {
                    // When the server's HasLicenseFile flag is anything but '1', custom values are
                    // allowed. Each keyword name then gets an empty set for the user to fill.
                    // Otherwise the values come only from license procurements.
                    retVal.IsCustomValuesEnabled = optionFile.ParentServer.HasLicenseFile != '1';
                    if (retVal.IsCustomValuesEnabled)
                    {
                        foreach (OptionFileFeatureKeywordName keywordName in Enum.GetValues(typeof(OptionFileFeatureKeywordName)))
                        {
                            // Skips enum members whose Description is blank. It also skips members
                            // that repeat an existing description, since Dictionary.Add would
                            // throw on a duplicate key.
                            if (!string.IsNullOrWhiteSpace(keywordName.Description()) && !retVal.Keywords.ContainsKey(keywordName.Description()))
                            {
                                retVal.Keywords.Add(keywordName.Description(), new HashSet<string>());
                            }
                        }
                    }
                    else
                    {
                        // Blank values are ignored, values are trimmed, and the HashSet removes
                        // duplicates. For example, versions "1.0", " 1.0 " and "" from three
                        // procurements give {"1.0"}. A key appears only when at least one
                        // non-blank value exists.
                        Action<string, string> AddKeywordValue = (keywordName, keywordValue) =>
                        {
                            if (string.IsNullOrWhiteSpace(keywordValue))
                            {
                                return;
                            }
                            if (!retVal.Keywords.ContainsKey(keywordName))
                            {
                                retVal.Keywords.Add(keywordName, new HashSet<string>() { keywordValue.Trim() });
                            }
                            else
                            {
                                retVal.Keywords[keywordName].Add(keywordValue.Trim());
                            }
                        };
                        var licProcurementRepo = new LicenseProcurementRepository(this.CustomerName);
                        // Procurements are matched by the server's Description, the option file's
                        // vendor and the requested feature. If none are found, Keywords stays
                        // empty.
                        var licProcuments = licProcurementRepo.GetByServerVendorFeature(optionFile.ParentServer.Description, optionFile.Vendor, feature, null, false);
                        if (licProcuments != null && licProcuments.Count > 0)
                        {
                            foreach (var licProcument in licProcuments)
                            {
                                AddKeywordValue(OptionFileFeatureKeywordName.VERSION.Description(), licProcument.ParentLicense.Version);
                                AddKeywordValue(OptionFileFeatureKeywordName.VENDOR_STRING.Description(), licProcument.ParentLicense.VendorString);
                                AddKeywordValue(OptionFileFeatureKeywordName.HOSTID.Description(), licProcument.ParentLicense.HostIDs);
                                AddKeywordValue(OptionFileFeatureKeywordName.ISSUER.Description(), licProcument.Issuer);
                                AddKeywordValue(OptionFileFeatureKeywordName.SIGN.Description(), licProcument.Sign);
                                AddKeywordValue(OptionFileFeatureKeywordName.NOTICE.Description(), licProcument.Notice);
                                AddKeywordValue(OptionFileFeatureKeywordName.ASSET_INFO.Description(), licProcument.AssetInfo);
                                AddKeywordValue(OptionFileFeatureKeywordName.DIST_INFO.Description(), licProcument.DistInfo);
                                AddKeywordValue(OptionFileFeatureKeywordName.USER_INFO.Description(), licProcument.UserInfo);
                                if (licProcument.ExpirationDate.HasValue)
                                {
                                    // The permanent-expiration constant becomes "permanent". Any
                                    // other date is formatted dd-MMM-yyyy in the invariant culture
                                    // and lowercased, so a month shown as "Mar" becomes "mar".
                                    AddKeywordValue(OptionFileFeatureKeywordName.EXPDATE.Description(), licProcument.ExpirationDate.Value == Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE ? "permanent" : licProcument.ExpirationDate.Value.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A missing option file is logged and reported through retVal.Error instead of
                    // an exception. Keywords stays empty and IsCustomValuesEnabled keeps its
                    // default.
                    _logger.ErrorFormat("Failed to Get Feature Valid Keywords because optionFile with id {0} does not exist", optFileID);
                    retVal.Error = new Error()
                    {
                        Message = $"Failed to Get Feature Valid Keywords because the provided optionFile does not exist"
                    };
                }
            }
            return retVal;
        }
        
        public void MakeGroupOptionFileDirty(int groupID, NHibernate.ISession session)
        {
            // The IDs are read in a separate session that GetOptionFilesForGroup opens, not in the
            // caller's session.
            var optionFileIDs = GetOptionFilesForGroup(groupID);
            if (optionFileIDs != null && optionFileIDs.Count > 0)
            {
                foreach (var id in optionFileIDs)
                {
                    // Load can return an uninitialised proxy, and setting IsModified loads it. The
                    // flag is saved only when the caller's session flushes. A missing ID throws
                    // when the proxy loads.
                    var optFile = session.Load<OptionFile>(id);
                    optFile.IsModified = '1';
                }
            }
        }

        private IList<int> GetOptionFilesForGroup(int groupID)
        {
            IList<int> optionFileIDs = null;

            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // DISTINCT keeps each option file once, even if the group is linked to it more
                // than once.
                string queryString = "SELECT DISTINCT OPT_FILE_ID FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + " WHERE GROUP_ID = :grpID";
                var query = session.CreateSQLQuery(queryString);
                query.AddScalar("OPT_FILE_ID", NHibernate.NHibernateUtil.Int32);
                query.SetInt32("grpID", groupID);
                optionFileIDs = query.List<int>();
            }

            return optionFileIDs;
        }

        /// <summary>
        /// Set whether all option files override on license server
        /// </summary>
        /// <param name="overrideOnLicenseServer">Value to set on all option files</param>
        public void UpdateAllOverrideOnLicenseServer(bool overrideOnLicenseServer)
        {
            // Flags are stored as the characters '1' and '0', as in the other OptionFile flags.
            var overrideChar = overrideOnLicenseServer ? '1' : '0';
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Loads every option file and updates each one in turn. The commit runs only
                    // when at least one file was found; otherwise the transaction is disposed with
                    // nothing to write.
                    var optFileList = session.QueryOver<OptionFile>().List();
                    if (optFileList != null && optFileList.Count > 0)
                    {
                        foreach (var item in optFileList)
                        {
                            item.OverrideOnLicenseServer = overrideChar;
                            session.Update(item);
                        }
                        transaction.Commit();
                    }
                }
            }
        }

        public void UpdateSuccessRead(int optionFileId, DateTime updatedLmServerLocalTime, string[] updatedOptionsFileData, string updatedCrc)
        {
            // The lines are joined with the host's Environment.NewLine. An empty array gives an
            // empty text, and a null array makes string.Join throw.
            var optionsFileText = string.Join(Environment.NewLine, updatedOptionsFileData);
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    var table = Hql.Table<OptionFile>();
                    // One bulk update filtered on ID, without loading the entity.
                    // RecentUploadTimeUTC receives updatedLmServerLocalTime exactly as passed,
                    // with no time-zone conversion here.
                    var updateOFList = Hql.Update<OptionFile>(table, Hql.Equal(table.Column<int>(item => item.ID), optionFileId))
                                         .Set(table.Column<DateTime?>(item => item.RecentUploadTimeUTC), updatedLmServerLocalTime)
                                         .Set(table.Column<string>(item => item.FileText), optionsFileText)
                                         .Set(table.Column<string>(item => item.Crc), updatedCrc);
                    session.ExecuteUpdate(updateOFList);

                    // All three columns change in one transaction, so the text, CRC and upload
                    // time are committed together.
                    transaction.Commit();
                }
            }
        }
    }
}
