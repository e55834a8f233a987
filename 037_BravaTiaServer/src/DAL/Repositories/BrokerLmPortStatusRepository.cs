/*
 * Keeps one stored port status row per license-manager host and derives an uptime history from the
 * status reports. A new status is saved, and in the same transaction an LmUptime record is opened
 * for Up or Down. Later reports either extend the last uptime record or start a new one. The
 * choice depends on whether the report falls within 1.5 sample intervals of that record's end and
 * whether the status changed. LatestStartTime on the status row tracks when the current Up period
 * began. All writes for one report share one session and commit together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared;

namespace BravaTia.Server.DAL.Repositories
{
    internal class BrokerLmPortStatusRepository
    {
        public string CustomerName;


        public BrokerLmPortStatusRepository(string custName)
        {
            CustomerName = custName;
        }

        public void Add(BrokerLmPortStatus brokerLmPortStatus)
        {
            PluginLogger.Instance()
                        .Debug($"Add brokerLmPortStatus : HOST:{brokerLmPortStatus.ParentHost.ID}, Status:{brokerLmPortStatus.Status}, SendTime:{brokerLmPortStatus.SendTimeUtc}  ");

            // Up marks the start of a running period, so its send time becomes the start time; any
            // other status clears it.
            if (brokerLmPortStatus.Status == BravaTia.Shared.Public.Enums.LicenseManagerStatus.Up)
            {
                brokerLmPortStatus.LatestStartTime = brokerLmPortStatus.SendTimeUtc;
            }
            else
            {
                brokerLmPortStatus.LatestStartTime = null; 
            }
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    session.Save(brokerLmPortStatus);
                    
                    // Runs before Commit on the same session, so the status row and its uptime
                    // record are saved together or not at all.
                    AddUpTimeRecord(session, brokerLmPortStatus);


                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Opens an uptime interval that starts and ends at the report's send time; Update later
        /// widens DateTo while the status stays the same. fixStartTime lets a status change start
        /// exactly where the previous interval ended.
        /// </summary>
        private void AddUpTimeRecord(NHibernate.ISession session, BrokerLmPortStatus brokerLmPortStatus, DateTime? fixStartTime = null)
        {
            PluginLogger.Instance()
                        .Debug($"AddUpTimeRecord brokerLmPortStatus : HOST:{brokerLmPortStatus.ParentHost.ID}, Status:{brokerLmPortStatus.Status}, SendTime:{brokerLmPortStatus.SendTimeUtc}  ");


            // Don't store status NA
            if (brokerLmPortStatus.Status == BravaTia.Shared.Public.Enums.LicenseManagerStatus.Up ||
                brokerLmPortStatus.Status == BravaTia.Shared.Public.Enums.LicenseManagerStatus.Down)
            {
                // The repository gets the caller's session in Add, so the uptime record joins the
                // caller's transaction rather than opening its own.
                var upTimeRepository = new LmUptimeRepository(CustomerName);
                var uptimeRecord = new LmUptime
                {
                    DateFrom = brokerLmPortStatus.SendTimeUtc,
                    Status = brokerLmPortStatus.Status,
                    DateTo = brokerLmPortStatus.SendTimeUtc,
                    LmHost = brokerLmPortStatus.ParentHost
                };

                // Backdating is used only when it keeps DateFrom no later than DateTo. For
                // example, a previous record ending at 10:00:00 and a change reported at 10:01:00
                // gives a new record covering 10:00:00 to 10:01:00, leaving no gap.
                if (fixStartTime != null && fixStartTime <= uptimeRecord.DateTo)
                {
                    uptimeRecord.DateFrom = fixStartTime.Value;
                }
                upTimeRepository.Add(uptimeRecord, session);
                
                // When called from Update, this replaces the LatestStartTime copied from the old
                // row. A new Up interval therefore restarts the clock, and Down clears it.
                if (brokerLmPortStatus.Status == BravaTia.Shared.Public.Enums.LicenseManagerStatus.Up)
                {
                    brokerLmPortStatus.LatestStartTime = brokerLmPortStatus.SendTimeUtc; 
                }
                else
                {
                    brokerLmPortStatus.LatestStartTime = null; 
                }

            }
            else
            {
                PluginLogger.Instance()
                            .Debug($"Don't insert status [{brokerLmPortStatus.Status}] . HOST:{brokerLmPortStatus.ParentHost.ID}, SendTime:{brokerLmPortStatus.SendTimeUtc}  ");
            }
        }

        /// <summary>
        /// Update the received broker status in the table.
        /// If there is new started vendor daemon or the stopped. add new record to uptime table for this server.
        /// </summary>
        public void Update(BrokerLmPortStatus oldPortStatus, BrokerLmPortStatus newBrokerLmStatus)
        {
            // Copying the ID and parent host makes session.Update below overwrite the existing row
            // instead of inserting a new one.
            newBrokerLmStatus.ID = oldPortStatus.ID; 
            newBrokerLmStatus.ParentHost = oldPortStatus.ParentHost; // JALDEREN-4481

            // fix report of the first status 
            newBrokerLmStatus.LatestStartTime = oldPortStatus.LatestStartTime;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    var upTimeRepository = new LmUptimeRepository(CustomerName);

                    var lastRecord = upTimeRepository.GetLastRecord(newBrokerLmStatus.ParentHost, session);

                    // With no uptime history yet for the host, the first report opens a record.
                    if (lastRecord != null)
                    {
                        // If the last record has no DateTo, no uptime record is added or changed;
                        // only the status row is updated below.
                        if (lastRecord.DateTo != null)
                        {
                            // SampleInterval is treated as seconds. With an interval of 60 and
                            // DateTo at 10:00:00, reports up to 10:01:30 count as continuing that
                            // record.
                            var newClosingTime = lastRecord.DateTo.Value.AddSeconds(1.5 * newBrokerLmStatus.SampleInterval); 
                            if (newBrokerLmStatus.SendTimeUtc <=newClosingTime)
                            {

                                // A report older than the last record's start is logged and not
                                // added to the uptime history, but the status row is still
                                // overwritten below.
                                if (newBrokerLmStatus.SendTimeUtc >= lastRecord.DateFrom)
                                {
                                    if (lastRecord.Status == newBrokerLmStatus.Status)
                                    {
                                        lastRecord.DateTo = newBrokerLmStatus.SendTimeUtc;
                                        upTimeRepository.Update(lastRecord, session);
                                    }
                                    else
                                    {
                                        AddUpTimeRecord(session, newBrokerLmStatus,  lastRecord.DateTo.Value);
                                    }
                                }
                                else
                                {
                                    PluginLogger.Instance().ErrorFormat("new portStatusMessage of host:[{0}@{1}], has earlier ServerUTCtime:{2} than last Uptime Record:{3} in DB , so ignored ", newBrokerLmStatus.ParentHost.Port,newBrokerLmStatus.ParentHost.Hostname,  newBrokerLmStatus.SendTimeUtc , lastRecord.DateFrom);
                                }

                            }
                            else
                            {
                                // A report after the closing window means samples were missed, so
                                // a new record starts at the send time, leaving a gap instead of
                                // backdating.
                                AddUpTimeRecord(session, newBrokerLmStatus);
                            }
                        }
                    }
                    else
                    {
                        AddUpTimeRecord(session, newBrokerLmStatus);
                    }
                        PluginLogger.Instance()
                            .Debug($"Update Port Status: Server:{newBrokerLmStatus.ParentHost.Port}@{newBrokerLmStatus.ParentHost.Hostname}, Status:{newBrokerLmStatus.Status}, SendTime:{newBrokerLmStatus.SendTimeUtc}  ");

                    // Runs for every branch, including an ignored report, and commits together
                    // with any uptime change.
                    session.Update(newBrokerLmStatus);
                    trans.Commit();
                }
            }
        }

        public void Remove(BrokerLmPortStatus brokerLmStatus)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var trans = session.BeginTransaction())
                {
                    session.Delete(brokerLmStatus);
                    trans.Commit();
                }
            }
        }

        public BrokerLmPortStatus GetById(int brokerLmStatusID)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                return session.Get<BrokerLmPortStatus>(brokerLmStatusID);
            }
        }


        /// <summary>
        /// Returns the first status row for the host, or null when there is none. Database errors
        /// are logged with the host and port and then rethrown.
        /// </summary>
        public BrokerLmPortStatus GetByHost(LMHost host)
        {
            BrokerLmPortStatus portServer = null;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    IList<BrokerLmPortStatus> statusList = session.QueryOver<BrokerLmPortStatus>()
                        .Where(b => b.ParentHost == host)
                        .List();
                    if (statusList.Count > 1)
                    {
                        // Several rows for one host are only logged; the first in list order is
                        // used.
                        PluginLogger.Instance().Info("More than 1 broker found. Selecting one randomly");
                    }
                    if (statusList != null && statusList.Count > 0)
                    {
                        portServer = statusList[0];
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance()
                            .Error($"Failed to get BrokerPortStatus for host\\port:[{host.Hostname}\\{host.Port}]", ex);
                throw;
            }
            return portServer;
        }
    }
}
