/*
 * Provides the shared base for per-server license handlers and a license-file wrapper that carries
 * a persist status. Create picks the concrete handler from the server's HasLicenseFile flag.
 * Subclasses implement closing and recalculation, and they share two helpers. LoadLicenseData
 * reads the server's active licenses within one session and transaction. PersistLicenses compares
 * that data with new feature pools, persists the result and refreshes the customer's feature
 * statistics when anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.CompilerServices;

using log4net;

using NHibernate;

using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;


using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;

using BravaTia.Server.Utils;
using BravaTia.Server.VO;

namespace BravaTia.Server.Logic.Licenses
{
    public abstract class LicensesHandler
    {
        protected readonly ILog _lmLogger;
        protected LicenseServer _configServer;
        protected string _customerName;
        protected LMHandler _parentLmHandler;

        /// <summary>
        /// Caches the parent's logger and ConfigServer; lmhandler is dereferenced at once, so it
        /// must not be null.
        /// </summary>
        public LicensesHandler(LMHandler lmhandler, string customerName)
        {
            _parentLmHandler = lmhandler;
            _lmLogger = _parentLmHandler.GetLMLogger();
            _configServer = _parentLmHandler.ConfigServer;
            _customerName = customerName;
        }

        /// <summary>
        /// Only the character '1' selects LicenseFilesHandler; any other flag value gives
        /// OutputLicenseHandler, the only branch that receives licenseManagerAnalysis.
        /// </summary>
        public static LicensesHandler Create(LMHandler lmHandler, string customerName, ILicenseManagerAnalysis licenseManagerAnalysis = null)
        {
            LicensesHandler licensesHandler = null;
            if (lmHandler.ConfigServer.HasLicenseFile == '1')
            {
                licensesHandler = new LicenseFilesHandler(lmHandler, customerName);
            }
            else
            {
                licensesHandler = new OutputLicenseHandler(lmHandler, licenseManagerAnalysis, customerName);
            }
            return licensesHandler;
        }

        public abstract void CloseAllLicenses(DateTime closeRequestTimeUtc);
        public abstract void ReCalculateLicenses(bool isLogsOnlyMode = false);

        /// <summary>
        /// The comparison is made against currentLicenseData as loaded by the caller. Persist then
        /// writes the result using licenseRelevantDate. Only if the comparison found any difference
        /// is the customer's feature-statistics cache refreshed for this server's ID.
        /// CloseAllLicenses passes an empty updatedFeaturePools here.
        /// </summary>
        protected void PersistLicenses(LicenseData currentLicenseData, IList<IFeature> updatedFeaturePools, DateTime licenseRelevantDate)
        {
            var licensesPersisterHandler = new LicensesPersisterHandler(_customerName, _configServer, _lmLogger, currentLicenseData);
            var compareResult = licensesPersisterHandler.PrepareComparedList(updatedFeaturePools);

            licensesPersisterHandler.Persist(compareResult, licenseRelevantDate);


            if (compareResult.Any)
            {
                //update fsc
                var customer = CustomerMapper.Map[_customerName];
                customer.CustomerFeaturesStatisticsCache.RefreshLM(_configServer.ID);
            }
        }

        internal LicenseData LoadLicenseData()
        {
            _lmLogger.DebugFormat("Retrieving active licenses from DB for server: {0} [{1}]", _configServer.ID, _configServer.Description);
            var licRepo = new LicenseRepository(_customerName);
            LicenseData licenseData = null;
            // The transaction only scopes the reads: nothing is committed, and any exception
            // propagates after the session is disposed.
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName,false))
            {
                using (session.BeginTransaction())
                {
                    //databaseLicenses
                    var activeLicenses = licRepo.GetActivePerServer(_configServer, session);
                    _lmLogger.DebugFormat("Found {0} active licenses in DB", activeLicenses?.Count());
                    // Procurements are gathered from every active license and filtered: those with
                    // DateToUTC set are dropped, as is any status other than active or postUsage.
                    licenseData = new LicenseData(activeLicenses, activeLicenses.SelectMany(lic => lic.Procurements)
                        .Where(proc => !proc.DateToUTC.HasValue && (proc.Status == ProcurementStatus.active || proc.Status == ProcurementStatus.postUsage)).ToList(), licRepo.GetOpenLicenseQuantitiesByServer(session,_configServer));
                    _lmLogger.DebugFormat("Active license list from DB created for server: {0} [{1}]", _configServer.ID, _configServer.Description);
                }
            }

            return licenseData;
        }
    }

    /// <summary>
    /// Adds a database ID and a persist status (default Same) to a license file so analysis can
    /// decide which files to process.
    /// </summary>
    internal class AnalyzableLicenseFile : LicenseFile
    {
        private LicenseFileAnalyzeStatus _status = LicenseFileAnalyzeStatus.Same;
        public int ID;

        public AnalyzableLicenseFile(BravaTia.Server.DAL.Domain.LMLicenseFile file)
        {
            ID = file.ID;
            Path = file.LicenseFilePath;
            Crc = file.CRC;
            Data = file.LicenseText;
        }

        /// <summary>
        /// Used for files not yet stored, so ID is 0; unlike the other constructor, it also copies
        /// CrcStatus.
        /// </summary>
        public AnalyzableLicenseFile(LicenseFile file)
        {
            this.ID = 0;
            this.Path = file.Path;
            this.Crc = file.Crc;
            this.CrcStatus = file.CrcStatus;
            this.Data = file.Data;
        }

        public LicenseFileAnalyzeStatus PersistStatus
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// Only New, Update and Same are analyzed; Delete and any other enum value are excluded.
        /// </summary>
        public bool IsRelevantToAnalyze
        {
            get
            {
                switch (_status)
                {
                    case LicenseFileAnalyzeStatus.Delete:
                        return false;
                    case LicenseFileAnalyzeStatus.New:
                    case LicenseFileAnalyzeStatus.Update:
                    case LicenseFileAnalyzeStatus.Same:
                        return true;
                    default:
                        return false;
                }
            }
        }


        /// <summary>
        /// The factories fix the status from the source: Update, Delete and Same wrap a stored
        /// LMLicenseFile with its ID, while New wraps an unsaved LicenseFile.
        /// </summary>
        internal static AnalyzableLicenseFile CreateUpdated(LMLicenseFile file)
        {
            return new AnalyzableLicenseFile(file) { PersistStatus = LicenseFileAnalyzeStatus.Update };
        }

        internal static AnalyzableLicenseFile CreateDeleted(LMLicenseFile file)
        {
            return new AnalyzableLicenseFile(file) { PersistStatus = LicenseFileAnalyzeStatus.Delete };
        }

        internal static AnalyzableLicenseFile CreateNew(LicenseFile file)
        {
            return new AnalyzableLicenseFile(file) { PersistStatus = LicenseFileAnalyzeStatus.New };
        }

        internal static AnalyzableLicenseFile CreateSame(LMLicenseFile file)
        {
            return new AnalyzableLicenseFile(file) { PersistStatus = LicenseFileAnalyzeStatus.Same };
        }
    }
}
