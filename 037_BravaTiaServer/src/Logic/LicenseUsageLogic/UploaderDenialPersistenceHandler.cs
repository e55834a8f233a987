/*
 * Adapts one Denial to UsagePersistenceHandler by supplying its workstation and user name, and API
 * as the creation source. HandleDenial then resolves the user, copies that user's default group
 * and registers the workstation.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal class UploaderDenialPersistenceHandler : UsagePersistenceHandler
    {
        private Denial denialObject;

        public UploaderDenialPersistenceHandler(
            string customerName,
            ILog logger,
            object usageObject) :base(customerName, logger)
        {
            // The object must be a Denial; any other type throws InvalidCastException here.
            this.denialObject = (Denial)usageObject;
        }

        protected override string GetWorkstation()
        {
            return denialObject.WorkstationName;
        }

        protected override HistoricSessionCreationSource GetCreationSource()
        {
            return HistoricSessionCreationSource.API;
        }

        protected override string GetUserName()
        {
            return denialObject.DenialUser.UserName;
        }

        /// <summary>
        /// DenialUser must already be set, because GetUserName reads its name before HandleUser's
        /// result replaces it; the group is copied only after that replacement.
        /// </summary>
        public void HandleDenial(ISession session)
        {
            denialObject.DenialUser = HandleUser(GetUserName());

            denialObject.DenialUserGroup = denialObject.DenialUser.DefaultGroup;

            HandleWorkstation(GetWorkstation());
        }
    }
}
