/*
 * Manages the license-manager files queued for download per host in one customer's database. Most
 * methods open their own session through SessionProducer. Add instead works in a session supplied
 * by the caller, which SaveOrUpdate uses to check for existing rows and insert in the same
 * session.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using NHibernate;
using log4net;

namespace BravaTia.Server.DAL.Repositories
{
    class LmFilesForDownloadRepository
    {
        public string CustomerName;

        static readonly ILog _logger = LogManager.GetLogger(typeof(LmFilesForDownloadRepository));

        public LmFilesForDownloadRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Commits its own transaction in the caller's session, so each file is committed
        /// separately rather than as a batch.
        /// </summary>
        public void Add(LmFilesForDownload file, ISession session)
        {
            using (var tran = session.BeginTransaction())
            {
                session.Save(file);
                tran.Commit();
            }
        }

        /// <summary>
        /// Deletes the given instance in a new session, matched by its identifier.
        /// </summary>
        public void Remove(LmFilesForDownload file)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var tran = session.BeginTransaction())
                {
                    session.Delete(file);
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Returns null when no row has this ID.
        /// </summary>
        public LmFilesForDownload GetById(int fileId)
        {
            LmFilesForDownload res = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                res = session.Get<LmFilesForDownload>(fileId);
            }

            return res;
        }

        /// <summary>
        /// Loads the host first; if it does not exist, an error is logged and an empty list is
        /// returned without querying files.
        /// </summary>
        public IList<LmFilesForDownload> GetByLmHostId(int hostId)
        {
            IList<LmFilesForDownload> res = new List<LmFilesForDownload>();
            LmFilesForDownload lmfilesAlias = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var host = session.Get<LMHost>(hostId);
                if (host != null)
                {
                    res = session.QueryOver<LmFilesForDownload>(() => lmfilesAlias).Where(() => lmfilesAlias.LmHost == host).List();
                }
                else
                {
                    _logger.Error(string.Format("host {0} does not exist", hostId));
                }
            }

            return res;
        }

        /// <summary>
        /// Only inserts: a file that already exists for the same host, file name and path is
        /// skipped, not updated. Each insert commits on its own, so a failure partway through keeps
        /// the files already added.
        /// </summary>
        internal void SaveOrUpdate(IList<LmFilesForDownload> files)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                foreach (var item in files)
                {
                    if (!FileExists(item.FileName, item.PathOnHost, item.LmHost, session))
                    {
                        Add(item, session);
                    }
                }
            }
        }

        /// <summary>
        /// Counts rows with the same host, file name and path. Zero means absent, and one or more
        /// means present, with a warning when there are several.
        /// </summary>
        private bool FileExists(string fileName, string filePath, LMHost lMHost, ISession session)
        {
            var res = false;
            LmFilesForDownload lmfilesAlias = null;
            var lmFiles = session.QueryOver<LmFilesForDownload>(() => lmfilesAlias)
                .Where(() => lmfilesAlias.LmHost == lMHost && lmfilesAlias.FileName == fileName && lmfilesAlias.PathOnHost == filePath).List();

            if (lmFiles != null)
            {
                switch (lmFiles.Count)
                {
                    case 0:
                        res = false;
                        break;
                    case 1:
                        res = true;
                        break;
                    default://more than 1 (should not happen)
                        res = true;
                        _logger.WarnFormat("Few files exists matching filename:{0} and Host\\Port:{1}\\{2}"
                            , fileName, lMHost.Hostname, lMHost.Port);
                        break;
                }
            }

            return res;
        }

        /// <summary>
        /// A null host returns an empty list without querying.
        /// </summary>
        internal IList<LmFilesForDownload> GetByLmHost(LMHost lMHost)
        {
            IList<LmFilesForDownload> res = new List<LmFilesForDownload>();
            LmFilesForDownload lmfilesAlias = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                if (lMHost != null)
                {
                    res = session.QueryOver<LmFilesForDownload>(() => lmfilesAlias).Where(() => lmfilesAlias.LmHost == lMHost).List();
                }
            }

            return res;
        }
    }
}
