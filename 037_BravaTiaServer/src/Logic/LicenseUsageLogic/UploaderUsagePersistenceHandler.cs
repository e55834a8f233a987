/*
 * Feeds a LicenseInUseHS built from uploaded data into UsagePersistenceHandler by returning its
 * workstation and user name, and reports API as the creation source. Unlike the denial handler, it
 * calls the base constructor without a customer name or logger.
 */
using log4net;
using NHibernate;
using NHibernate.SqlCommand;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal class UploaderUsagePersistenceHandler : UsagePersistenceHandler
    {
        private LicenseInUseHS usageObject;

        public UploaderUsagePersistenceHandler(LicenseInUseHS usageObject)
        {
            this.usageObject = usageObject;
        }

        protected override string GetWorkstation()
        {
            return usageObject.Workstation;
        }

        protected override HistoricSessionCreationSource GetCreationSource()
        {
            return HistoricSessionCreationSource.API;
        }

        protected override string GetUserName()
        {
            return usageObject.UserName;
        }
    }
}
