/*
 * Periodically empties a customer's file-fetch download folder. Start creates a timer that first
 * fires after 30 seconds. Each tick stops the timer, switches it to a 12-hour interval, runs the
 * cleanup, and restarts it unless Stop was called in the meantime. The cleanup gets the customer's
 * download path from ExportManager and deletes the files directly in that folder, keeping
 * usability_report* files and web.config. If no path is configured, it stores a Warning console
 * alert instead. Stop relies on the timer that Start creates.
 */
using log4net;
using BravaTia.Server.Logic.Export;
using System;
using System.IO;
using System.Timers;

namespace BravaTia.Server.Logic.LicenseServers
{
    public class FileFetchCleaner
    {
        private const string WEBCONFIG_FILENAME = "web.config";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(FileFetchCleaner));

        private string _customerName;
        private Timer _cleanerTimer;
        /// <summary>
        /// Set by Stop and checked both before and after the cleanup, so a cleanup that is running
        /// when Stop is called does not restart the timer.
        /// </summary>
        private bool _shouldStop;

        public FileFetchCleaner(string custName)
        {
            _customerName = custName;
        }

        public void Start()
        {
            _logger.DebugFormat("File fetch cleaner starting .....");
            // The first cleanup runs 30 seconds after Start; the handler switches later runs to
            // the 12-hour interval.
            _cleanerTimer = new Timer(30000);
            _cleanerTimer.Elapsed += FileFetchCleanerTimer_Elapsed;
            _cleanerTimer.Start();
        }

        public void Stop()
        {
            _logger.DebugFormat("File fetch cleaner stopping .....");
            _shouldStop = true;
            _cleanerTimer.Stop();
            _cleanerTimer = null;
        }

        private void FileFetchCleanerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.DebugFormat("Its about time to clean the file fetch download folder.....");
            // The timer is paused while the cleanup runs, so a slow cleanup cannot overlap the
            // next tick; it is restarted only once the cleanup returns.
            _cleanerTimer.Stop();
            if (!_shouldStop)
            {
                // 12 * 60 * 60 * 1000 = 43,200,000 ms, which is 12 hours.
                _cleanerTimer.Interval = 12 * 60 * 60 * 1000;
                CleanFileFetchDownloadFolder();
                if (!_shouldStop)
                {
                    _cleanerTimer.Start();
                }
            }
        }

        private void CleanFileFetchDownloadFolder()
        {
            string downloadFoldeLocal = "";
            try
            {
                _logger.DebugFormat("check what is the download folder.....");
                downloadFoldeLocal = ExportManager.Instance().GetDownloadPath(_customerName);

                if (!string.IsNullOrEmpty(downloadFoldeLocal))
                {
                    _logger.DebugFormat("download folder config found : {0}.", downloadFoldeLocal);
                    if (Directory.Exists(downloadFoldeLocal))
                    {
                        _logger.DebugFormat("Start clean file fetch download folder : {0}", downloadFoldeLocal);
                        DirectoryInfo di = new DirectoryInfo(downloadFoldeLocal);

                        // Only files directly in the folder are listed; subfolders and their
                        // contents are left alone.
                        foreach (FileInfo file in di.GetFiles())
                        {
                            // The comparison is case-sensitive: "usability_report_1.pdf" is kept,
                            // while "Usability_Report.pdf" is deleted, and only the exact name
                            // web.config is spared.
                            if (!file.Name.StartsWith("usability_report") && (file.Name != WEBCONFIG_FILENAME))
                            {
                                _logger.DebugFormat("file fetch cleaner deleting file : {0}", file.FullName);
                                try
                                {
                                    file.Delete();
                                }
                                catch (Exception exFile)
                                {
                                    // A file that fails to delete is only logged, so the loop goes
                                    // on to the remaining files.
                                    _logger.Error(string.Format("Failed to delete file: {0}", file.FullName), exFile);
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.DebugFormat("download folder {0} does not exist !! ", downloadFoldeLocal);
                    }
                }
                else
                {
                    // With no path configured, a new alert is added on every tick, which means one
                    // every 12 hours until the path is set.
                    string msg = String.Format("File cleaner, missing configuration - fetch file download path. please configure in \"Administration | File Fetch\" window.");
                    BravaTia.Server.DAL.Repositories.ConsoleAlertRepository repository = new BravaTia.Server.DAL.Repositories.ConsoleAlertRepository(_customerName);
                    BravaTia.Server.DAL.Domain.ConsoleAlert consoleAlert = new BravaTia.Server.DAL.Domain.ConsoleAlert()
                    {
                        AlertTitle = msg,
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Severity = "Warning",
                        Source = Enums.AlertSource.Configuration
                    };

                    repository.Add(consoleAlert);
                }
            }
            catch (Exception ex)
            {
                // Failures in the path lookup, the listing or the alert save are only logged, so
                // the tick handler still restarts the timer afterwards.
                _logger.Error(string.Format("Error occurred while trying to clean file fetch download folder: {0}", downloadFoldeLocal), ex);
            }
        }
    }
}
