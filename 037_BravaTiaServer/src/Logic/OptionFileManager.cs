/*
 * Keeps one scheduled-update monitor per option file for a single customer, found by matching the
 * option file ID. ChangeSettingOfTimer is the entry point: an existing monitor is stopped or
 * rescheduled, and a new one is created, started and registered only when auto update is enabled.
 * Stop stops every monitor in the shared list.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;

namespace BravaTia.Server.Logic
{
    internal class OptionFileManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(OptionFileManager));
        /// <summary>
        /// AddOptionFileMonitor does not check for duplicate IDs, so lookups by ID use the first
        /// match.
        /// </summary>
        private List<OptionFileMonitor> _optionFileMonitors;
        private string _customerName;
        public OptionFileManager(string custName)
        {
            _customerName = custName;
            _optionFileMonitors = new List<OptionFileMonitor>();
        }
        /// <summary>
        /// The setter can replace the list with null, which IsMonitorExist tolerates.
        /// </summary>
        public List<OptionFileMonitor> OptionFileMonitors { get => _optionFileMonitors; set => _optionFileMonitors = value; }
        public void AddOptionFileMonitor(OptionFileMonitor optionFileMonitor)
        {
            _optionFileMonitors.Add(optionFileMonitor);
            _logger.Info(string.Format("Add OptionFile Monitor instance of option file id: {0} to list", optionFileMonitor.OptionsFileID));
        }

        /// <summary>
        /// Linear scan by ID that returns false when the list is null.
        /// </summary>
        private bool IsMonitorExist(OptionFile optionFile)
        {
            bool isMonitorExist = false;
            if (_optionFileMonitors != null)
            {
                foreach (OptionFileMonitor monitor in _optionFileMonitors)
                {
                    if (optionFile.ID == monitor.OptionsFileID)
                    {
                        isMonitorExist = true;
                        _logger.Info(string.Format("OptionFile Monitor instance of option file id: {0} exist", optionFile.ID.ToString()));
                        break;
                    }
                }
            }
            _logger.Info(string.Format("OptionFile Monitor instance of option file id: {0} is exist? {1}", optionFile.ID.ToString(), isMonitorExist.ToString()));
            return isMonitorExist;
        }
        /// <summary>
        /// Called only after IsMonitorExist returned true, so here the list is non-null and a match
        /// is found.
        /// </summary>
        private OptionFileMonitor FindOptFileMonitor(OptionFile optionFile)
        {
            OptionFileMonitor optFileMonitor = null;
            foreach (OptionFileMonitor monitor in _optionFileMonitors)
            {
                if (optionFile.ID == monitor.OptionsFileID)
                {
                    optFileMonitor = monitor;
                    break;
                }
            }

            return optFileMonitor;
        }
        /// <summary>
        /// Only the character '1' means enabled; any other value stops the timer if one exists. The
        /// monitor stays in the list, so a later enable reschedules it through ChangeTimeToRun
        /// instead of creating another.
        /// </summary>
        private void RestartTimer(OptionFileMonitor optionFileMonitor, char enableAutoUpdate, string updateTime)
        {
            if (enableAutoUpdate != '1')
            {
                _logger.Info("Not enable auto update, stop timer");
                if (optionFileMonitor.UpdateServerTimer != null)
                {
                    optionFileMonitor.UpdateServerTimer.Stop();
                }
            }
            else
            {
                _logger.Info(string.Format("Change update time to {0}", updateTime));
                optionFileMonitor.ChangeTimeToRun(updateTime);
            }
        }

        #region Public Methods
        /// <summary>
        /// Applies the timer settings carried by the given option file. For example, with no
        /// monitor for ID 5 and EnableAutoUpdate '0', nothing happens.
        /// </summary>
        internal void ChangeSettingOfTimer(OptionFile oldOptionFile)
        {
            if (IsMonitorExist(oldOptionFile))
            {
                OptionFileMonitor optFileMonitor = FindOptFileMonitor(oldOptionFile);
                RestartTimer(optFileMonitor, oldOptionFile.EnableAutoUpdate, oldOptionFile.UpdateTime);
            }
            else
            {
                if (oldOptionFile.EnableAutoUpdate == '1')
                {
                    // The monitor is started before being registered, so only enabled files get a
                    // new monitor.
                    OptionFileMonitor optionFileMonitor = new OptionFileMonitor(oldOptionFile.ID, _customerName);
                    optionFileMonitor.StartTimer(oldOptionFile.UpdateTime);
                    AddOptionFileMonitor(optionFileMonitor);
                }
            }
        }

        /// <summary>
        /// Monitors are stopped but not removed from the list.
        /// </summary>
        public void Stop()
        {
            foreach (OptionFileMonitor monitor in _optionFileMonitors)
            {
                monitor.Stop();
            }
        }
        #endregion
    }
}
