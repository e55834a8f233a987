/*
 * Each instance watches one options file for one customer and, once a day at a configured time,
 * pushes it back to the license manager hosts when its groups have changed. StartTimer arms the
 * first run at the given time of day and ChangeTimeToRun replaces that schedule; each tick
 * disables the timer, runs DoWork, switches to a 24-hour interval and re-arms unless Stop has set
 * _shouldStop. DoWork loads the file in its own session and transaction, and when it has changed
 * it rewrites the content, queues a save and a reread command for each host of the file's parent
 * server, and clears the modified flag before committing.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;


namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Class responsible for automatic operations.
    /// </summary>
    internal class OptionFileMonitor
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(OptionFileMonitor));
        /// <summary>
        /// Fixed at construction; DoWork reloads the file by this id on every run.
        /// </summary>
        private int _opiotnsFileID;
        /// <summary>
        /// Null until StartTimer runs; ChangeTimeToRun replaces it with a new timer rather than
        /// reusing it.
        /// </summary>
        private System.Timers.Timer _updateServerTimer;
        private bool _shouldStop;
        private string _customerName;


        public OptionFileMonitor(int optionsFileID, string custName)
        {
            _opiotnsFileID = optionsFileID;
            _customerName = custName;
            _logger.Info(string.Format("Create new instance of OptionFileMonitor with option file id {0}", optionsFileID));
        }

        public int OptionsFileID
        {
            get
            {
                return _opiotnsFileID;
            }
        }

        public System.Timers.Timer UpdateServerTimer
        {
            get
            {
                return _updateServerTimer;
            }
        }

        /// <summary>
        /// Reports a change when the file has never been stamped with LastModified, or when any
        /// group was modified after that stamp; a stamped file with a null group list counts as
        /// unchanged. The loop stops at the first newer group.
        /// </summary>
        private bool IsChangedFromLastUpdate(OptionFile optionsFile)
        {
            bool retVal = false;

            IList<Group> groups = optionsFile.Groups;


            if (optionsFile.LastModified.HasValue)
            {
                DateTime optionFileLastMod = optionsFile.LastModified.Value;

                if (groups != null)
                {
                    foreach (Group group in groups)
                    {
                        if (group.LastModified > optionFileLastMod)
                        {
                            retVal = true;
                            _logger.Info(string.Format("Group name {0} modified in {1} after last modified of option file id {2} in {3}", group.GroupName, group.LastModified, optionsFile.ID.ToString(), optionFileLastMod));
                            break;
                        }
                    }
                }

            }
            else
            {
                retVal = true;
            }

            return retVal;
        }

        public void StartTimer(string updateTime)
        {
            #region Save back timers

            TimeSpan nowTime = DateTime.Now.TimeOfDay;
            // TimeSpan.Parse throws on text it cannot read, so a bad time reaches the caller and
            // no timer is created.
            TimeSpan resolvTestTime = TimeSpan.Parse(updateTime);
            _logger.Info(string.Format("Begins to run automatic update license manager. Resolve time: {0}", resolvTestTime));

            TimeSpan defaultInterval = new TimeSpan(24, 0, 0);//24 hours
            // A time already past today moves to tomorrow; e.g. now 18:00 and target 06:00 gives
            // 30:00, a delay of 12 hours.
            if (resolvTestTime < nowTime)
            {
                resolvTestTime = resolvTestTime.Add(defaultInterval);
            }
            TimeSpan delay = resolvTestTime - nowTime;
            _logger.Info("Update option file back to server will run after " + delay.ToString());
            _updateServerTimer = new System.Timers.Timer(delay.TotalMilliseconds);
            _updateServerTimer.Elapsed += new ElapsedEventHandler(UpdateServer_Elapsed);
            _updateServerTimer.Enabled = true;
            _updateServerTimer.Start();

            #endregion Save back timers
        }

        private void UpdateServer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "AutomaticUpdateOptionFileInLicenseManager Thread";
            // Disabled while the work runs so a slow save cannot overlap another tick.
            _updateServerTimer.Enabled = false;

            if (!_shouldStop)
            {
                DoWork();

                // After the first run the interval is 24 hours, counted from when the run
                // finishes.
                int newInterval = 24 * 3600 * 1000; //24 hours
                if (_updateServerTimer.Interval != newInterval)
                {
                    _updateServerTimer.Interval = newInterval;
                }

                if (!_shouldStop)
                {
                    _updateServerTimer.Enabled = true;
                }
            }
        }

        private void DoWork()
        {
            XMLBuilder.BuildSuccessMessage(string.Format(Properties.Resources.ResourceManager.GetString("request_received_msg"), "Save Option File Back To Server "));
            try
            {
                // Loading, updating and committing all share this session and transaction; when
                // nothing changed or the file is missing, no commit is made.
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName, false, 120))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        OptionFileRepository optionRepository = new OptionFileRepository(_customerName);
                        OptionFile optionsFile = optionRepository.GetByID(_opiotnsFileID, false, session);
                        //if all went fine
                        if (optionsFile != null)
                        {
                            //check if the option file contain modification after last update. if not then there is no reason to do unnecessary action
                            if (IsChangedFromLastUpdate(optionsFile))
                            {
                                // Stamped before writing, so the next IsChangedFromLastUpdate
                                // compares groups against this run's time.
                                optionsFile.LastModified = DateTime.UtcNow;
                                OptionFileHandler handler = new OptionFileHandler(_customerName, _logger);
                                string optionsFileContent = handler.WriteOptionFile(optionsFile);
                                // Every host of the parent server gets its own pair of commands,
                                // built from the same content.
                                foreach (LMHost host in optionsFile.ParentServer.LMHosts)
                                {
                                    BrokerLmCommands saveOptionsFileCmd = new BrokerLmCommands()
                                    {
                                        RequestTime = DateTime.UtcNow,
                                        ParentHost = host,
                                        Command = BrokerCommands.save_option_file,
                                        Vendor = optionsFile.Vendor,
                                        ExecutionResult = BrokerCommandExecutionStatus.NEW
                                    };

                                    // Only the save command receives the written content through
                                    // CreateSingleCommandData.
                                    saveOptionsFileCmd.CreateSingleCommandData(optionsFileContent);

                                    BrokerLmCommands rereadCmd = new BrokerLmCommands()
                                    {
                                        RequestTime = DateTime.UtcNow,
                                        ParentHost = host,
                                        Command = BrokerCommands.reread,
                                        Vendor = optionsFile.Vendor,
                                        ExecutionResult = BrokerCommandExecutionStatus.NEW
                                    };
                                    // Both commands go in one list, save first and reread second.
                                    CustomerMapper.Map[_customerName].BrokersMgr.AddBrokerCommands(new List<BrokerLmCommands>() { saveOptionsFileCmd, rereadCmd });
                                }
                                // Cleared only on the changed path, then persisted in the same
                                // transaction before the commit.
                                optionsFile.IsModified = '0';
                                optionRepository.Update(optionsFile, session);

                                trans.Commit();
                            }
                            else
                            {
                                _logger.InfoFormat("Options file: {0} [{1}] did not change. Will not be saved back to server", optionsFile.ID, optionsFile.Description);
                            }
                        }
                        else
                        {
                            XMLBuilder.BuildErrorMessage("Failed to write to server");
                            _logger.ErrorFormat("Failed to write to server because optionFile with id {0} does not exist", _opiotnsFileID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the session, whether loading, writing, queuing or committing,
                // ends here and is only logged.
                XMLBuilder.BuildErrorMessage("Failed to write to server");
                _logger.Error("Failed to write to server", ex);
            }
        }

        /// <summary>
        /// Must follow StartTimer, since it stops the existing timer without a null check. The
        /// delay is computed as in StartTimer, then a fresh timer with its own handler takes the
        /// field's place.
        /// </summary>
        public void ChangeTimeToRun(string updateTime)
        {
            _updateServerTimer.Stop();
            TimeSpan nowTime = DateTime.Now.TimeOfDay;
            TimeSpan resolvTestTime = TimeSpan.Parse(updateTime);
            _logger.Info(string.Format("Begins to run automatic update license manager. Resolve time: {0}", resolvTestTime));

            TimeSpan defaultInterval = new TimeSpan(24, 0, 0);//24 hours
            if (resolvTestTime < nowTime)
            {
                resolvTestTime = resolvTestTime.Add(defaultInterval);
            }
            TimeSpan delay = resolvTestTime - nowTime;
            _logger.Info("Update option file back to server will run after " + delay.ToString());
            _updateServerTimer = new System.Timers.Timer(delay.TotalMilliseconds);
            _updateServerTimer.Elapsed += new ElapsedEventHandler(UpdateServer_Elapsed);
            _updateServerTimer.Enabled = true;
            _updateServerTimer.Start();
        }

        internal void Stop()
        {
            // Set before the timer stops so a run already in progress does not re-enable it.
            _shouldStop = true;
            if (_updateServerTimer != null)
            {
                _logger.DebugFormat("Stopping monitor for Options file id: {0}", _opiotnsFileID);
                _updateServerTimer.Stop();
            }
        }
    }
}
