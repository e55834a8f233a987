using BravaTia.Server.Services.DataContracts;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The GET_PACKAGE_LICENSES request (UI and admin API): the package's number (-1 when not
    /// sent) and whether obsolete licenses are listed too.
    /// </summary>
    [DataContract]
    public class PackageLicensesRequest : BaseRequest
    {
        public PackageLicensesRequest()
        {
            PackageID = -1;
        }

        public PackageLicensesRequest(int packageID, bool includeObsolete)
        {
            PackageID = packageID;
            IncludeObsolete = includeObsolete;
        }

        [DataMember]
        public int PackageID { get; set; }

        [DataMember]
        public bool IncludeObsolete { get; set; }
    }
}
