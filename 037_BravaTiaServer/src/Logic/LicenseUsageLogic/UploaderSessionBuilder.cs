/*
 * Turns uploaded usage sessions and denials into domain objects bound to the License given at
 * construction, whose ParentServer acts as the configuration server. Each input record yields one
 * output object, in input order, and empty input yields an empty list.
 */
using System.Collections.Generic;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;
using Denial = BravaTia.Server.DAL.Domain.Denial;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class UploaderSessionBuilder
    {
        private readonly ILog _lmlogger;
        private readonly string _customerName;
        private readonly LicenseServer _configServer;
        private readonly License _license;

        public UploaderSessionBuilder(ILog lmlogger, string customerName, License license)
        {
            _lmlogger = lmlogger;
            _customerName = customerName;
            _license = license;
            _configServer = _license.ParentServer;
        }

        internal IList<LicenseInUseHS> BuildHistoricSessions(IList<LicenseInUse> sessionsFromUploader, System.DateTime uploadingTime)
        {
            IList<LicenseInUseHS> uploaderSessions = new List<LicenseInUseHS>();

            // The customer's user_privacy_mode setting is read once per batch; only a value equal
            // to "true" after trimming, ignoring case, sets excludeUsernameWhenClosing, and a
            // missing setting leaves it false.
            var customer = CustomerMapper.Map[_customerName];
            string userPrivacyMode = customer.Config.Get("user_privacy_mode");
            bool excludeUsernameWhenClosing = userPrivacyMode != null && userPrivacyMode.Trim().ToLower().Equals("true");

            foreach (var contractLicInUse in sessionsFromUploader)
            {
                LicenseInUseHS HistoricSession = new LicenseInUseHS();
                HistoricSession.Init(new UploaderUsageSession(contractLicInUse, uploadingTime));
                // Each uploaded session is marked feature-accurate and tied to the builder's
                // license before ValidateBeforeClose runs with the privacy flag.
                HistoricSession.FeatureIsAccurate = '1';
                HistoricSession.ParentLicense = _license;
                HistoricSession.ValidateBeforeClose(excludeUsernameWhenClosing);

                uploaderSessions.Add(HistoricSession);
            }

            return uploaderSessions;
        }

        internal IList<Denial> BuildDenials(IList<DenialForUpload> denialsFromUploader, System.DateTime uploadingTime)
        {
            IList<Denial> denials = new List<Denial>();

            // Every denial in the batch gets the first LM host of the server as owner, so that
            // host list must not be empty.
            var denialOwner = _configServer.LMHosts[0];

            foreach (var denialItem in denialsFromUploader)
            {
                var denial = new Denial(new UploaderDenial(denialItem), denialOwner, _configServer, _license);

                // A new User built from the uploaded name is attached;
                // UploaderDenialPersistenceHandler.HandleDenial reads this name and replaces the
                // user with the one HandleUser returns.
                denial.DenialUser = new User(denialItem.UserName, EntityCreationSource.LicenseUsage);

                denials.Add(denial);
            }

            return denials;
        }
    }
}
