using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// Asks for the licence servers with node-locked licenses of the given vendors (all when
    /// empty).
    /// </summary>
    [DataContract]
    public class GetNNULicenseServersRequest : BaseRequest
    {
        [DataMember]
        public IList<string> Vendors { get; set; }
    }
}
