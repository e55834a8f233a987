/*
 * Resumes and starts data cleanup runs for one customer. On start it calls the repository's
 * parameterless DeleteTmpNoDelete, then rebuilds a CleanupDataRequest from each open cleanup
 * record and hands it to a new CleanupProcessor, which carries on from the stored progress.
 * CleanData also creates one processor per request, so the manager keeps no processor and shares
 * only the customer name with them.
 */
using log4net;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.Cleanup
{
    public sealed class CleanupManager
    {
        private string _customerName;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(CleanupManager));

        public CleanupManager(string custName)
        {
            _customerName = custName;
        }

        public void Start()
        {
            //we're not sure olmserver is starting after olmlicensemanager finish parsing the log files.
            //so if it started on "MID way" (and not finish parsing) the cleanup process will start 
            //before the parsing is finish. in this case we need to restart all the cleanup process
            RestartOpenProcesses();
        }

        /// <summary>
        /// Stop has no body: processors created here are not kept, so none of their timers are
        /// stopped from this class.
        /// </summary>
        public void Stop()
        {
        }

        public void CleanData(CleanupDataRequest request)
        {
            CleanupProcessor clean = new CleanupProcessor(_customerName);
            clean.CleanData(request);
        }

        private void RestartOpenProcesses()
        {
            DataCleanupRepository dataCleanupRep = new DataCleanupRepository(_customerName);

            // The leftover removal runs before the open processes are read, so it finishes before
            // any restarted processor begins.
            dataCleanupRep.DeleteTmpNoDelete();

            IList<DAL.Domain.DataCleanup> dataClenaups = dataCleanupRep.GetOpenProcesses().ToList();

            foreach (var cleanup in dataClenaups)
            {
                CleanupProcessor clean = new CleanupProcessor(_customerName);

                CleanupDataRequest req = new CleanupDataRequest();

                if (cleanup.UserStartTime.HasValue)
                {
                    req.StartTime = cleanup.UserStartTime.Value;
                }

                if (cleanup.UserEndTime.HasValue)
                {
                    req.EndTime = cleanup.UserEndTime.Value;
                }

                // The stored type is text; it is parsed back to the enum without regard to case so
                // the processor's switch can route it.
                req.ProcessType = (BravaTia.Server.Enums.CleanupType)Enum.Parse(typeof(BravaTia.Server.Enums.CleanupType), cleanup.CleanupType, true);

                // ProcessCurrentEndTime is the end of the last committed history window; passed on
                // as ProcessCurrentTime, it becomes the first window start on resume instead of
                // StartTime.
                if (cleanup.ProcessCurrentEndTime.HasValue)
                {
                    req.ProcessCurrentTime = cleanup.ProcessCurrentEndTime.Value;
                }

                req.ProcessName = cleanup.ProcessName;
                req.ProcessDescription = cleanup.ProcessDescription;
                // Copying a TotalRecords above zero is what makes the processor resume: it then
                // loads the record by ProcessName instead of recounting and adding a new one.
                req.TotalRecords = cleanup.TotalRecords.Value;
                req.NumberOfRecordsHandled = cleanup.NumberOfRecordsHandled.Value;

                if (cleanup.CreationSources != null && cleanup.CreationSources.Count > 0)
                {
                    req.CreationSources = cleanup.CreationSources;
                }

                clean.CleanData(req);
            }
        }
    }
}
