/*
 * Builds a once-per-day diagnostic zip archive for one customer and then announces it. The
 * constructor fixes the archive path from the customer's download folder and the current weekday,
 * so each customer has at most seven rotating archives. ReportOnError claims that file under a
 * process-wide lock and writes several entries into it: the collector's JSON, an optional license
 * output stream and the matching log files. It then posts a console alert with a download link
 * and, when configuration allows, emails the same message. A new report is refused while the
 * archive's last write date is today.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.VO;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;

namespace BravaTia.Server.Utils.ErrorReport
{
    public class ReportHandler
    {
        /// <summary>
        /// Static, so every instance in the process, for any customer, serializes the
        /// check-and-create step in TryAcquireFile.
        /// </summary>
        private static readonly object acquireFileLock = new object();
        private readonly log4net.ILog _lmlogger;
        private readonly string _logDirectory;
        private readonly string _customerId;
        private readonly string _serverName;
        /// <summary>
        /// Full archive path, fixed at construction; the weekday in it is the one current when the
        /// instance was built.
        /// </summary>
        private readonly string _fileName;
        public const string FilenamePrefix = "usability_report";

        /// <summary>
        /// Composite format with one placeholder, {0}, filled with the download URL; the same HTML
        /// becomes both the console alert description and the mail body.
        /// </summary>
        private const string CustomerMessageFormat = @"<p>BravaTia has encountered a situation which suggests a potential data contradiction. A Usability Report that contains details of the incident was generated and that report file is available here: <a id=uu9q title=download href='{0}'>download</a>.</p><p>Please help us improve your services by downloading the report and forwarding it to BravaTia support (support@helpdesk.example) or your local support representative.</p><p>Sincerely,</p><p>BravaTia Support</p>";

        /// <summary>
        /// Snapshot taken only at construction; TryAcquireFile repeats the same check under the
        /// lock before a report is actually written.
        /// </summary>
        public bool CanReportError { get; private set; }

        public ReportHandler(string logDirectory, string customerId, string serverName, ILog logger)
        {
            _logDirectory = logDirectory;
            _customerId = customerId;
            _serverName = serverName;
            _fileName = GetFullPath();
            CanReportError = CheckCanReportError(_fileName);
            _lmlogger = logger;
        }

        /// <summary>
        /// Returns true after one complete report. Returns false when today's archive already
        /// exists, when the file cannot be claimed, or when any later step throws; a thrown
        /// exception is logged as a warning. The claim comes first, so a failure after it still
        /// leaves a file written today, which blocks further attempts until tomorrow.
        /// </summary>
        public bool ReportOnError(DataCollector dataCollector)
        {
            try
            {
                if (!TryAcquireFile())
                    return false;

                // Update mode on the freshly created zero-length file; the archive is disposed at
                // the end of this block, before the link is published, so the zip is complete on
                // disk.
                using (var zip = ZipFile.Open(_fileName, ZipArchiveMode.Update))
                {
                    string data = dataCollector.ToJson();
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("MemoryData.json", CompressionLevel.Optimal).Open()))
                    {
                        writer.Write(data);
                    }

                    // The license stream entry is added only when the collector reports that it
                    // has one.
                    if (dataCollector.GetLicenseOutputStream(out string outputStreamData))
                    {
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry("LicenseOutput_OutputStream.json", CompressionLevel.Optimal).Open()))
                        {
                            writer.Write(outputStreamData);
                        }
                    }
                    // A report whose log collection finds no files still counts as a success.
                    CollectLogs(_serverName, zip);
                }

                // Runs only after the archive is closed; the link is built from the archive's full
                // path and the customer id.
                SendErrorAlert(ExportManager.Instance().CreateDownloadLink(_fileName, _customerId));
                return true;
            }
            catch (Exception ex)
            {
                _lmlogger.Warn($"Error in generating usability-report", ex);
                return false;
            }
        }

        /// <summary>
        /// Adds the server's log files and, outside SaaS mode, the startup log. Returns true only
        /// if every AddFilesToZip call succeeds, and AddFilesToZip returns false when its pattern
        /// matched no files.
        /// </summary>
        private bool CollectLogs(string serverName, ZipArchive zip)
        {
            var customerIdPart = CustomerMapper.SaasMode ? $"_{_customerId}" : "";
            // Each run of characters outside letters, digits, underscore, space, '@' and '-'
            // becomes one underscore, e.g. "srv.01:main" gives "srv_01_main".
            var serverNamePart = Regex.Replace(serverName, "[^a-zA-Z0-9_ @-]+", "_", RegexOptions.Compiled);
            // The trailing * also matches rotated copies ending in ".txt.1" and the like; in SaaS
            // mode with customer 42 and server srv the filter is LM_LOG_42_srv.txt*.
            var filter = $"LM_LOG{customerIdPart}_{serverNamePart}.txt*";
            var files = Directory.GetFiles(_logDirectory, filter);
            var add_result = AddFilesToZip(files, zip);

            if (!CustomerMapper.SaasMode)
            {
                filter = "BravaTia_Startup_Logger.txt";
                files = Directory.GetFiles(_logDirectory, filter);
                // &= keeps the result false once either step has failed.
                add_result &= AddFilesToZip(files, zip);
            }
            return add_result;
        }

        /// <summary>
        /// Indicates if the customer has archives that are no older than the specified lifespan
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="lifespan">Days back from today; files written after that date count</param>
        /// <returns></returns>
        public static bool HasLivingFiles(string customerId, int lifespan)
        {
            bool result = false;

            var path = ExportManager.Instance().GetDownloadPath(customerId);
            // A missing or empty download path counts as having no archives, so the result stays
            // false.
            if (!string.IsNullOrEmpty(path) &&
                Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                // The "*" end part matches the archive of every weekday for this customer, e.g.
                // usability_report_42_*.zip.
                var files = directory.GetFiles(GetFileName(customerId, "*"));
                var dateLimit = DateTime.Now.Date.AddDays(-lifespan);
                foreach (var file in files)
                {
                    var fileDate = file.LastWriteTime.Date;

                    // Strictly later than the limit: with lifespan 3 and today day 10 the limit is
                    // day 7, so a file written on day 8 counts and one written on day 7 does not.
                    if (fileDate > dateLimit)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies each file into its own entry named by file name only. Returns false for null or
        /// empty input or a null archive, and on the first exception; entries already added stay in
        /// the archive.
        /// </summary>
        private bool AddFilesToZip(System.Collections.Generic.IEnumerable<string> files, ZipArchive zip)
        {
            if (files == null || files.Count() < 1 || zip == null)
                return false;

            try
            {
                foreach (var file in files)
                {
                    // ReadWrite and Delete sharing lets files that another writer still holds
                    // open, or may rotate, be read without a sharing violation.
                    using (FileStream existingFileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        using (Stream entryStream = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal).Open())
                        {
                            existingFileStream.CopyTo(entryStream);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Customer id "none" omits the customer part: ("42", "Tuesday") gives
        /// usability_report_42_Tuesday.zip and ("none", "Tuesday") gives
        /// usability_report_Tuesday.zip.
        /// </summary>
        private static string GetFileName(string customerId, string endPart)
        {
            string customerName = customerId == "none" ? string.Empty : "_" + customerId;
            return FilenamePrefix + customerName + "_" + endPart + ".zip";
        }

        /// <summary>
        /// DayOfWeek names give seven possible file names per customer, so a report on the same
        /// weekday a week later reuses and overwrites the older archive.
        /// </summary>
        private string GetFullPath()
        {
            var prefix = ExportManager.Instance().GetDownloadPath(_customerId);
            var weekday = DateTime.Now.DayOfWeek.ToString();
            return Path.Combine(prefix, GetFileName(_customerId, weekday));
        }

        /// <summary>
        /// True when the file is missing or its last write date is before today; false when it was
        /// written today or its write time cannot be read.
        /// </summary>
        private bool CheckCanReportError(string filename)
        {
            if (!File.Exists(filename))
            {
                return true;
            }

            bool canReport = false;
            try
            {
                DateTime fileWriteTime = File.GetLastWriteTime(filename);
                canReport = fileWriteTime.Date < DateTime.Today;
            }
            catch { }

            return canReport;
        }

        /// <summary>
        /// returns true if this error can be reported
        /// currently only once a day
        /// </summary>
        /// <returns></returns>
        private bool TryAcquireFile()
        {
            bool acquireResult = false;
            // The re-check and the create share one lock so two concurrent errors cannot both pass
            // the check; the second one sees today's write time and gets false.
            lock (acquireFileLock)
            {
                if (!CheckCanReportError(_fileName))
                    return false;

                try
                {
                    // Creates or truncates the archive to zero length with today's write time;
                    // that timestamp is what blocks any later report today.
                    File.Create(_fileName).Close();
                    acquireResult = true;

                }
                catch (Exception)
                {
                    acquireResult = false;
                }
            }
            return acquireResult;
        }

        /// <summary>
        /// Always stores a console alert; mail goes out only when both send_email_alerts and
        /// send_usability_report are true, each defaulting to false.
        /// </summary>
        private void SendErrorAlert(string downloadUrl)
        {
            var alertRepository = new ConsoleAlertRepository(_customerId);
            alertRepository.AddOrUpdateSystemAlert(new ConsoleAlert
            {
                Description = string.Format(CustomerMessageFormat, downloadUrl),
                Severity = AlertSeverity.System.ToString(),
                DeliveryTimeUTC = DateTime.UtcNow,
                Source = AlertSource.Internal,
                MessageType = ConsoleAlertMessageType.ErrorReportDumpAvailable
            });

            ConfigService configService = CustomerMapper.Map[_customerId].Config;

            var sendEmailAlerts = configService.GetBool("send_email_alerts", false);
            var sendReports = configService.GetBool("send_usability_report", false);
            if (sendEmailAlerts && sendReports)
            {
                _lmlogger.Info("Sending BravaTia Error Report available by e-mail to system administrator");
                var settings = configService.GetEmailSettings();
                var mailServerSettings = new MailServerSettings
                {
                    Host = settings.Server,
                    Port = settings.Port,
                    UserName = settings.User,
                    Password = settings.Password,
                    EnableSsl = settings.UseSSL
                };
                MailWorker mSender = MailWorker.GetMailWorker(mailServerSettings, null);
                // Both handlers are attached before sending starts, so either outcome reaches the
                // logger.
                mSender.OnMailError += (mailError) =>
                {
                    _lmlogger.ErrorFormat("Failed sending mail to: {0}, description: {1}", settings.To, mailError);
                };
                mSender.OnMailSuccess += () =>
                {
                    _lmlogger.InfoFormat("Email notice was sent to: {0}", settings.To);
                };

                var mailParameters = new MailParameters
                {
                    From = settings.From,
                    To = settings.To,
                    Subject = "BravaTia Usability Report",
                    Msg = string.Format(CustomerMessageFormat, downloadUrl)
                };
                // Sending starts on the thread pool and is not awaited, so this method returns
                // before the mail is delivered; the result is visible only through the two
                // handlers.
                Task.Run(() => mSender?.SendMailAsync(mailParameters));
            }
        }

    }
}
