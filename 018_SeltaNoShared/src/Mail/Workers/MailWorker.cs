/*
 * Base for mail senders. It keeps the logger and mail configuration as static state shared by
 * every worker, chooses a concrete worker, and tracks each instance's last send outcome.
 * GetMailWorker returns an SMTP worker unless SaasMode is on, in which case the configured
 * MailType decides. Subclasses call ResetLastSent before sending, then SuccessAction or
 * ErrorAction, which update the outcome and raise OnMailSuccess or OnMailError.
 */
using SeltaNo.Shared.Mail.Enums;
using SeltaNo.Shared.Mail.Models;
using log4net;
using System;
using System.Threading.Tasks;
using SeltaNo.Shared.AppConfig;

namespace SeltaNo.Shared.Mail.Workers
{
    public abstract class MailWorker
    {
        #region Constants

        protected MailServerSettings ServerSettings;
        protected static readonly ILog Logger;

        #endregion

        #region Ctors

        static MailWorker()
        {
            Logger = LogManager.GetLogger(typeof(MailWorker));
            SaasMode = false;
            // A default configuration is created once per process, and any later appConfig
            // replaces it for all workers.
            MailAppConfig = new AppConfigMail();
        }

        protected MailWorker(IAppConfigMail appConfig = null)
        {
            if (appConfig != null)
            {
                // MailAppConfig is static, so this assignment also changes the configuration seen
                // by workers that already exist.
                MailAppConfig = appConfig;
            }
        }

        #endregion

        #region Events

        public delegate void MailErrorDelegate(string errorMessage);

        public event MailErrorDelegate OnMailError;

        public delegate void MailSuccessDelegate();

        public event MailSuccessDelegate OnMailSuccess;

        #endregion

        #region Public methods

        public static MailWorker GetMailWorker(MailServerSettings serverSettings, IAppConfigMail appConfig = null)
        {
            if (appConfig != null)
            {
                MailAppConfig = appConfig;
            }
            
            switch (MailWorkerType)
            {
                case MailerType.CoreMail:
                    // The core and PHP workers get no config argument and read the static
                    // configuration set just above; serverSettings reaches only the SMTP worker.
                    return new CoreMailWorker();
                case MailerType.PhpMail:
                    return new PhpMailWorker();
                case MailerType.SmtpMail:
                    return new SmtpMailWorker(serverSettings, MailAppConfig);                
            }

            // Reached for a MailerType value not handled by the cases above.
            throw new ArgumentOutOfRangeException();
        }
        public static volatile bool SaasMode;
        /// <summary>
        /// With SaasMode false, the configured MailType is ignored and SMTP is chosen.
        /// </summary>
        public static MailerType MailWorkerType => SaasMode ? MailAppConfig.MailType : MailerType.SmtpMail;
        protected static IAppConfigMail MailAppConfig { get; set; }

        public abstract void SendMail(MailParameters parameters);

        public abstract Task SendMailAsync(MailParameters parameters);

        protected static string GetFromAddress(MailParameters parameters)
        {
            if (!SaasMode)
            {
                return parameters.From;
            }
            // In SaaS mode a configured MailFrom replaces the caller's sender; an empty one falls
            // back to parameters.From.
            return string.IsNullOrEmpty(MailAppConfig.MailFrom) ? parameters.From : MailAppConfig.MailFrom;
        }

        #endregion

        #region Private & Protected Methods

        protected void ErrorAction(string mess)
        {
            // The state is updated before the event fires, so handlers already see LastSentFailed
            // true and the message.
            ResetLastSent(false, mess);
            OnMailError?.Invoke(mess);
        }

        protected void SuccessAction()
        {
            ResetLastSent(true);
            OnMailSuccess?.Invoke();
        }
        /// <summary>
        /// Three states: null means no outcome since the last reset, true means success and false
        /// means failure.
        /// </summary>
        private bool? _lastSentSucceed;
        public string LastSendingErrorMessage;
        public Exception LastSendingException;

        internal void ResetLastSent(bool? lastSentSucceed = null, string lastErrorMessage = null)
        {
            _lastSentSucceed = lastSentSucceed;
            LastSendingErrorMessage = lastErrorMessage;
            LastSendingException = null;
        }
        internal void SetLastSentException(Exception ex)
        {
            // Keeps ex only while the current state is a failure; ResetLastSent clears it again.
            if (_lastSentSucceed.HasValue && !_lastSentSucceed.Value)
            {
                LastSendingException = ex;
            }
        }

        /// <summary>
        /// Both methods return false while the state is null.
        /// </summary>
        public bool LastSentFailed()
        {
            return _lastSentSucceed.HasValue && !_lastSentSucceed.Value;
        }
        public bool LastSentSuccessful()
        {
            return _lastSentSucceed.HasValue && _lastSentSucceed.Value;
        }
        #endregion
    }
}
