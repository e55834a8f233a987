/*
 * Runs a timer-driven background pass for one customer that matches pending project-to-session
 * requests to license usage sessions and records the requested project on them. Start creates the
 * timer. The first tick comes after one second and later ticks every 60 seconds. Each tick
 * disables the timer, runs DoWork, and re-enables it unless Stop has set _shouldStop, so the next
 * tick is not scheduled while a pass runs. HandleAssignments loads the requests and looks up
 * current and historic sessions within _usageToleranceInterval seconds. It rewrites each matched
 * session's project and usage history and removes each request once it is handled or judged stale,
 * all in one transaction committed at the end. The tolerance is read once, from the customer
 * config, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Shared;
using System.Threading;
using System.Timers;

namespace BravaTia.Server.Logic.Projects
{
    public class ProjectSessionAssignmentHandler
    {

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ProjectSessionAssignmentHandler));
        private string _customerName;
        /// <summary>
        /// Created by Start and null until then, which is why Stop checks it before use.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Set by Stop and read by Timer_Elapsed before and after each pass. A pass already running
        /// when Stop is called still finishes, but the timer is not re-enabled afterwards.
        /// </summary>
        private bool _shouldStop;
        /// <summary>
        /// Tolerance in seconds. It is passed to both session lookups and added to a request's
        /// ProcessStartTime when deciding whether an unmatched request is stale.
        /// </summary>
        private int _usageToleranceInterval;

        public ProjectSessionAssignmentHandler(string custName)
        {
            _customerName = custName;
            InitConfigValues();
        }

        /// <summary>
        /// A missing value falls back to 120 seconds and logs an error. A present value is trimmed
        /// and parsed, so " 90 " gives 90. A non-numeric value makes Convert.ToInt32 throw a
        /// FormatException out of the constructor.
        /// </summary>
        private void InitConfigValues()
        {
            string projectSessionUsageToleranceInterval = CustomerMapper.Map[_customerName].Config.Get("project_session_usage_tolerance_interval");
            int defaultValue = 120; //in seconds
            if (projectSessionUsageToleranceInterval == null)
            {
                _logger.ErrorFormat("The config value: project_session_usage_tolerance_interval is missing. Using default value: {0}", defaultValue);
                _usageToleranceInterval = defaultValue;
            }
            else
            {
                _usageToleranceInterval = Convert.ToInt32(projectSessionUsageToleranceInterval.Trim());
            }
        }

        /// <summary>
        /// Catches and logs every exception from a pass, so Timer_Elapsed still goes on to
        /// reschedule the next one.
        /// </summary>
        private void DoWork()
        {
            try
            {
                _logger.Debug("Checking project-session assignments.");

                HandleAssignments();
            }
            catch (Exception err)
            {
                _logger.Error("Error handling project-session assignments", err);
            }
        }

        private void HandleAssignments()
        {
            ProjectRepository projectRepository = new ProjectRepository(_customerName);
            var projectToSessionRequests = projectRepository.GetAllProjectToSessionRequests(true);
            // With no pending requests, no NHibernate session or transaction is opened.
            if (projectToSessionRequests != null && projectToSessionRequests.Count > 0)
            {
                bool sessionFound = false;
                LicenseInUseRepository liuRepository = new LicenseInUseRepository(_customerName);
                // One session and transaction cover all requests. Every
                // RemoveProjectToSessionRequest call goes through this session, so removals are
                // persisted only by the Commit after the loop; an exception before then leaves
                // them uncommitted.
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                using (ITransaction trans = session.BeginTransaction())
                {
                    foreach (var projectToSessionRequest in projectToSessionRequests)
                    {
                        // Reset for each request. Any returned current or historic session sets
                        // it, and it decides whether the staleness check below runs.
                        sessionFound = false;
                        var sessions = liuRepository.GetCurrentByProjectToSessionRequest(projectToSessionRequest, _usageToleranceInterval);
                        var historicSessions = liuRepository.GetHistoricByProjectToSessionRequest(projectToSessionRequest, _usageToleranceInterval);
                        if (sessions != null)
                        {
                            foreach (var ses in sessions)
                            {
                                sessionFound = true;
                                // Static Equals treats two nulls as equal, so a session already on
                                // the requested project, or with neither side having one, is left
                                // untouched. Example: request project null and session project P
                                // means the session is cleared, P's usage is ended and no new
                                // usage is added.
                                if ((projectToSessionRequest.Project == null && ses.LicenseProject != null)
                                    || !Equals(projectToSessionRequest.Project, ses.LicenseProject)) //avoid making updates when the assignment already exists
                                {
                                    ses.LicenseProject = projectToSessionRequest.Project;

                                    // Loads the lazy UsedProjects collection before it is read and
                                    // changed below.
                                    if (!NHibernateUtil.IsInitialized(ses.UsedProjects))
                                    {
                                        NHibernateUtil.Initialize(ses.UsedProjects);
                                    }

                                    if (ses.UsedProjects != null && ses.UsedProjects.Count > 0)
                                    {
                                        // The usage with the latest StartDateUTC is taken as the
                                        // open one. It is ended one second before now, so it
                                        // closes before the new usage that starts at UtcNow.
                                        var prevUsedProject = ses.UsedProjects.OrderByDescending(up => up.StartDateUTC).First();
                                        prevUsedProject.EndDateUTC = DateTime.UtcNow.AddSeconds(-1);
                                    }
                                    else
                                    {
                                        // A null or empty collection is replaced with a new list
                                        // so the Add below has a target.
                                        ses.UsedProjects = new List<ProjectUsage>();
                                    }

                                    if (ses.LicenseProject != null)
                                    {
                                        ses.UsedProjects.Add(new ProjectUsage()
                                        {
                                            Project = ses.LicenseProject,
                                            UsageSession = ses,
                                            StartDateUTC = DateTime.UtcNow
                                        });
                                    }

                                    liuRepository.Update(ses);

                                    _logger.DebugFormat("The project '{0}' has been assigned to current session:{1}, feature:{4}, user:{2}, workstation:{3} ",
                                        projectToSessionRequest.Project?.ProjectName,
                                        ses.ID,
                                        projectToSessionRequest.User.UserName,
                                        projectToSessionRequest.Workstation,
                                        ses.ParentLicense.Name);

                                }
                                // The request is removed whether or not the session needed
                                // changing, because the match itself settles the request.
                                projectRepository.RemoveProjectToSessionRequest(session, projectToSessionRequest);
                            }
                        }

                        if (historicSessions != null)
                        {
                            // Historic sessions get the same project rewrite as current ones; only
                            // the log text differs.
                            foreach (var ses in historicSessions)
                            {
                                sessionFound = true;
                                if ((projectToSessionRequest.Project == null && ses.LicenseProject != null)
                                    || !Equals(projectToSessionRequest.Project, ses.LicenseProject)) //avoid making updates when the assignment already exists
                                {
                                    ses.LicenseProject = projectToSessionRequest.Project;

                                    if (!NHibernateUtil.IsInitialized(ses.UsedProjects))
                                    {
                                        NHibernateUtil.Initialize(ses.UsedProjects);
                                    }

                                    if (ses.UsedProjects != null && ses.UsedProjects.Count > 0)//get last used project and end it's usage
                                    {
                                        var prevUsedProject = ses.UsedProjects.OrderByDescending(up => up.StartDateUTC).First();
                                        prevUsedProject.EndDateUTC = DateTime.UtcNow.AddSeconds(-1);
                                    }
                                    else
                                    {
                                        ses.UsedProjects = new List<ProjectUsage>();
                                    }

                                    if (ses.LicenseProject != null)
                                    {
                                        ses.UsedProjects.Add(new ProjectUsage()
                                        {
                                            Project = ses.LicenseProject,
                                            UsageSession = ses,
                                            StartDateUTC = DateTime.UtcNow
                                        });
                                    }

                                    liuRepository.Update(ses);

                                    _logger.DebugFormat("The project '{0}' has been assigned to historic session:{1}, feature:{4}, user:{2}, workstation:{3} ",
                                        projectToSessionRequest.Project?.ProjectName,
                                        ses.ID,
                                        projectToSessionRequest.User.UserName,
                                        projectToSessionRequest.Workstation,
                                        ses.ParentLicense.Name);

                                }
                                projectRepository.RemoveProjectToSessionRequest(session, projectToSessionRequest);
                            }
                        }

                        // With no matching session, a request is dropped when no license matches
                        // it, or when it is stale. Otherwise it stays for the next pass.
                        if (!sessionFound)
                        {
                            _logger.Debug("No sessions were found for project assignments.");
                            LicenseRepository licRepository = new LicenseRepository(_customerName);
                            var licenses = licRepository.GetByProjectToSessionRequest(projectToSessionRequest);
                            if (licenses == null || licenses.Count == 0)
                            {
                                projectRepository.RemoveProjectToSessionRequest(session, projectToSessionRequest);

                            }
                            else
                            {
                                // Takes the earliest recent successful query time among the
                                // licenses' parent servers, ignoring servers without one. If no
                                // server has a time, Min over the empty nullable sequence gives
                                // null and the request is kept.
                                var lastSuccessfulServerQuery = (from s in licenses
                                                                 where (s.ParentServer.RecentSuccessfulQueryDateUTC.HasValue)
                                                                 select s.ParentServer.RecentSuccessfulQueryDateUTC).Min();
                                if (lastSuccessfulServerQuery.HasValue)
                                {
                                    // Example with a 120-second tolerance: a process started at
                                    // 10:00:00 and an earliest server query at 10:03:00 gives
                                    // 10:02:00 < 10:03:00. Every server has then been queried
                                    // beyond the tolerance without showing a session, so the
                                    // request is removed. An earliest query at 10:01:00 keeps it.
                                    if (projectToSessionRequest.ProcessStartTime.AddSeconds(_usageToleranceInterval) < lastSuccessfulServerQuery.Value)
                                    {
                                        projectRepository.RemoveProjectToSessionRequest(session, projectToSessionRequest);
                                    }
                                }
                            }
                        }
                    }                                       
                    trans.Commit();
                }
            }
        }

        private void StartTimer()
        {
            try
            {
                // The first tick comes after one second; Timer_Elapsed then raises the interval to
                // 60 seconds.
                _timer = new System.Timers.Timer(1000);
                _timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
                _timer.Enabled = true;
                _timer.Start();
            }
            catch (Exception err)
            {
                _logger.Error("Error initializing ProjectSessionAssigmentHandler Timer.", err);
            }
        }
        internal void Start()
        {
            StartTimer();
        }

        /// <summary>
        /// Does nothing if Start never created the timer. The flag is set before the timer is
        /// stopped, so a running Timer_Elapsed does not re-enable the timer after its pass.
        /// </summary>
        internal void Stop()
        {
            if (_timer != null)
            {
                _shouldStop = true;
                _timer.Stop();
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The name is set only on a thread that has none yet.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "ProjectSessionAssigmentHandlerTimer Thread";

            // Disabled for the length of the pass, so the next tick is not scheduled until DoWork
            // returns.
            _timer.Enabled = false;
            if (_shouldStop == false)
            {
                DoWork();

                // After the first one-second tick, every later pass is spaced 60 seconds apart.
                if (_timer.Interval != (60 * 1000)) // Every 60 seconds
                {
                    _timer.Interval = 1000 * 60;
                }

                if (_shouldStop == false)
                {
                    _timer.Enabled = true;
                }
            }
        }

    }
}
