using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;
using System.Linq;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// UsagePersistenceHandler is an abstract class that manage the license usage and license usage history tables.
    /// ActionUsagePersistenceHandler the derived class that extract information from a session built from action.
    /// </summary>
    public class ActionUsagePersistenceHandler : UsagePersistenceHandler
    {
        private LicenseInUseHS usageObject;

        public ActionUsagePersistenceHandler(LicenseInUseHS usageObject)
        {
            this.usageObject = usageObject;
        }

        protected override string GetUserName()
        {
            return usageObject.UserName;
        }

        protected override HistoricSessionCreationSource GetCreationSource()
        {
            return HistoricSessionCreationSource.LogFile;
        }

        protected override string GetWorkstation()
        {
            return usageObject.Workstation;
        }
    }
}
