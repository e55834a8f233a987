/*
 * Handles NHibernate persistence of license files for one customer's database, selected by the
 * name given at construction. A file counts as valid while its ObsoletionDate is null, and all
 * lookups by server return only those files. Methods without a session parameter open their own
 * session and transaction. Overloads that take an ISession only change entities and leave the
 * commit to the caller. Files are retired either by stamping ObsoletionDate or, for a batch, by a
 * direct SQL delete by ID.
 */
using System;
using System.Collections.Generic;
using log4net;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using BravaTia.Server.DAL.Domain;
using SeltaNo.DbCore.HqlLayer;

namespace BravaTia.Server.DAL.Repositories
{
    public class LMLicenseFileRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LMLicenseFileRepository));
        private string _customerName;

        public LMLicenseFileRepository(string custName)
        {
            _customerName = custName;
        }

        public void Add(LMLicenseFile licFile)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    session.Save(licFile);
                    trans.Commit();
                }
            }
        }

        public void Update(LMLicenseFile licFile)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    Update(session, licFile);
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Does not open a transaction or commit; the change is written only when the caller's
        /// transaction commits.
        /// </summary>
        public void Update(NHibernate.ISession session, LMLicenseFile licFile)
        {
            session.Update(licFile);
        }

        public void Remove(LMLicenseFile licFile)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    session.Delete(licFile);
                    trans.Commit();
                }
            }
        }

        public LMLicenseFile GetById(int licFileID)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                return session.Get<LMLicenseFile>(licFileID);
            }
        }

        /// <summary>
        /// Gets only valid license files.
        /// </summary>
        /// <param name="server">The license server.</param>
        public IList<LMLicenseFile> GetByServer(LicenseServer server)
        {
            IList<LMLicenseFile> licFiles = null;

            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                licFiles = session
                    .QueryOver<LMLicenseFile>()
                    .Where(lf => lf.ParentServer == server)
                    .AndRestrictionOn(lf => lf.ObsoletionDate).IsNull
                    .List();                
            }
            return licFiles;
        }

        /// <summary>
        /// Saves all files in one transaction, so a failure before Commit stores none of them.
        /// </summary>
        internal void Add(IList<LMLicenseFile> filesAdd)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    foreach (var licFile in filesAdd)
                    {
                        session.Save(licFile);
                    }
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Collects IDs first so a single DELETE statement removes the whole batch. An empty list
        /// returns before any session is opened.
        /// </summary>
        internal void Remove(IList<LMLicenseFile> filesToDelete)
        {
            var licFileIDs = new List<object>();
            foreach (LMLicenseFile licFile in filesToDelete)
            {
                licFileIDs.Add(licFile.ID);
            }
            if (licFileIDs.Count == 0)
            {
                return;
            }
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    // This plain SQL statement runs on the table directly rather than through the
                    // mapped entities, so the LMLicenseFile objects passed in are not marked as
                    // deleted in any session.
                    string sqlDelete = "DELETE FROM " + Tables.JALDEREN_LM_LICENSE_FILES + " WHERE ID IN (:ids)";
                    var query = session.CreateSQLQuery(sqlDelete).SetParameterList("ids", licFileIDs);
                    int affectedItemsCount = query.ExecuteUpdate();
                    _logger.Debug($"{affectedItemsCount} rows where deleted ");
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Each file goes through the self-committing Update, so each is its own transaction. A
        /// failure part way leaves earlier files obsolete, and each file gets its own UtcNow
        /// timestamp.
        /// </summary>
        internal void SetObsolete(IList<LMLicenseFile> filesToDelete)
        {
            foreach (LMLicenseFile licFile in filesToDelete)
            {
                licFile.ObsoletionDate = DateTime.UtcNow;
                Update(licFile);
            }
        }

        /// <summary>
        /// Same as the list overload, but every change joins the caller's transaction and is
        /// committed by the caller.
        /// </summary>
        internal void SetObsolete(IList<LMLicenseFile> filesToDelete, NHibernate.ISession session)
        {
            foreach (LMLicenseFile licFile in filesToDelete)
            {
                licFile.ObsoletionDate = DateTime.UtcNow;
                Update(session, licFile);
            }
        }

        internal bool HasValidLicenseFile(LicenseServer configServer)
        {
            bool hasValidLicenseFile = false;
            LMLicenseFile lmLicFileAlias = null;
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                // Uses the same valid-file filter as GetByServer but asks only for a row count, so
                // no entities are loaded.
                hasValidLicenseFile = session
                    .QueryOver(() => lmLicFileAlias)
                    .Where(() => lmLicFileAlias.ParentServer == configServer)
                    .AndRestrictionOn(() => lmLicFileAlias.ObsoletionDate).IsNull
                    .RowCount() > 0;
            }
            return hasValidLicenseFile;
        }

        /// <summary>
        /// Same filter as GetByServer, but it runs in the caller's session so the returned entities
        /// can be changed and committed in that transaction.
        /// </summary>
        internal IList<LMLicenseFile> GetValidLicenseFiles(LicenseServer configServer, NHibernate.ISession session)
        {
            LMLicenseFile lmLicFileAlias = null;
            return session
                .QueryOver(() => lmLicFileAlias)
                .Where(() => lmLicFileAlias.ParentServer == configServer)
                .AndRestrictionOn(() => lmLicFileAlias.ObsoletionDate).IsNull
                .List();
        }

        /// <summary>
        /// Takes the time from the caller, so several files retired together can share one
        /// obsoletion time instead of a fresh UtcNow each.
        /// </summary>
        internal void SetObsolete(NHibernate.ISession session, LMLicenseFile licFile, DateTime obsoletionTime)
        {
            licFile.ObsoletionDate = obsoletionTime;
            Update(session, licFile);
        }
    }
}
