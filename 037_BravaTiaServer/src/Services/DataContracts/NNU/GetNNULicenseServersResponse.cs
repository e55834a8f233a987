using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// The licence servers with node-locked licenses: ID, name and enabled flag.
    /// </summary>
    public class GetNNULicenseServersResponse : BaseResponse
    {
        public IList<SlimLicenseServer> LicenseServers { get; set; }
    }
}
