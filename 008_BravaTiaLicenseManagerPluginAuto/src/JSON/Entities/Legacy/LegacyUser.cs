/*
 * Describes one user from the legacy user list, which LegacyUsersResponse.userlist returns and
 * MergedOutputData.LegacyUsers carries into the output. A user holds contracts, each contract
 * holds products, and each product holds services. Walking a user's access therefore means
 * descending three nested lists, and any of them is null when it is not set.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy
{
    public class LegacyUser
    {
        public string scpkId { get; set; }

        public string guid { get; set; }

        public string firstName { get; set; }

        public string lastName { get; set; }

        public string status { get; set; }

        public string email { get; set; }

        public string language { get; set; }

        public bool productDownloads { get; set; }

        public List<Contract> contracts { get; set; }

        public class Contract
        {
            public List<string> contractAdminKeys { get; set; }

            public string contractId { get; set; }

            public string contractNumber { get; set; }

            /// <summary>
            /// Here the start and end dates are long numbers, while the other legacy entities keep
            /// dates as strings or objects. Convert them deliberately before you compare them with
            /// those dates.
            /// </summary>
            public long startDate { get; set; }

            public long endDate { get; set; }

            public string contractStatus { get; set; }

            public string contractRole { get; set; }

            public List<string> cmGuids { get; set; }

            public List<string> scGuids { get; set; }

            public List<object> benefits { get; set; }

            public List<Product> products { get; set; }

            /// <summary>
            /// contractActive is a separate flag from contractStatus, which is a string. This code
            /// keeps both and relates neither to the other.
            /// </summary>
            public bool contractActive { get; set; }

            public class Product
            {
                public List<string> productAssignedAdminKeys { get; set; }

                public string productId { get; set; }

                public string productLineCode { get; set; }

                public string productLineName { get; set; }

                public string licenseModel { get; set; }

                public string pvAssetFlg { get; set; }

                public string deploymentCd { get; set; }

                public string productType { get; set; }

                /// <summary>
                /// Typed object, so its runtime type depends on the reply.
                /// </summary>
                public object colParCpId { get; set; }

                public List<object> permissions { get; set; }

                public List<Service> services { get; set; }

                public class Service
                {
                    /// <summary>
                    /// The service id is typed object, unlike the string names beside it. Check its
                    /// runtime type before you compare ids.
                    /// </summary>
                    public object serviceId { get; set; }

                    public string serviceName { get; set; }

                    public string serviceMarketingName { get; set; }
                }
            }
        }
    }
}
