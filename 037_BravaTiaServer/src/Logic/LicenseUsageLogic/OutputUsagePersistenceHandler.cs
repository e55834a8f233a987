/*
 * Supplies the base UsagePersistenceHandler with the workstation and user name of one
 * license-in-use record and marks the creation source as the license output.
 */
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal class OutputUsagePersistenceHandler : UsagePersistenceHandler
    {
        LicenseInUseHS usageObject;

        public OutputUsagePersistenceHandler(LicenseInUseHS usageObject)
        {
            this.usageObject = usageObject;
        }

        protected override string GetWorkstation()
        {
            return this.usageObject.Workstation;
        }

        protected override Enums.HistoricSessionCreationSource GetCreationSource()
        {
            return Enums.HistoricSessionCreationSource.LicenseOutput;
        }

        protected override string GetUserName()
        {
            // The record's LicenseUser must be set, since it is dereferenced here.
            return this.usageObject.LicenseUser.UserName;
        }
    }

    
}
