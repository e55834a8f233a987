/*
 * Plain property classes shaped after JSON payloads, with no logic of their own. The response
 * types wrap their records in a list called value, while the two report types each describe one
 * flat record. The converter walks the SubscribedSkusJSON values and their service plans, matches
 * each plan id against the OrganizationJSON assignedPlans, and turns each UserJSON value into one
 * license-in-use record. Nearly every field is a string, including fields that hold dates, flags
 * and counts, so any comparison or parsing is left to whoever reads them.
 */
using System.Collections.Generic;


namespace BravaTia.LicenseManager.Plugin.Office365Cloud.JSON
{
    /// <summary>
    /// Per-user license assignments: each entry pairs a SKU id with the ids of the plans switched
    /// off inside that SKU.
    /// </summary>
    public class AssignedLicensesJSON
    {
        public List<Value> value { get; set; }
        public class Value
        {
            public string skuId { get; set; }
            /// <summary>
            /// Holds plan ids as plain strings, the same form as servicePlanId in
            /// SubscribedSkusJSON and AssignedPlan, so the ids can be matched directly.
            /// </summary>
            public List<string> disabledPlans { get; set; }
        }
    }
    /// <summary>
    /// Organization response. Only the first three-level branch matters to the converter:
    /// assignedPlans supplies issuing dates, and displayName, state, city, street, postalCode and
    /// technicalNotificationMails feed the vendor info text.
    /// </summary>
    public class OrganizationJSON
    {
        public List<Value> value
        {
            get;
            set;
        }
        public class Value
        {
            public string id
            {
                get;
                set;
            }
            public string deletedDateTime
            {
                get;
                set;
            }
            public List<string> businessPhones
            {
                get;
                set;
            }
            public string city
            {
                get;
                set;
            }
            public string country
            {
                get;
                set;
            }
            public string countryLetterCode
            {
                get;
                set;
            }
            public string createdDateTime
            {
                get;
                set;
            }
            public string displayName
            {
                get;
                set;
            }
            public List<string> marketingNotificationEmails
            {
                get;
                set;
            }
            public string onPremisesLastSyncDateTime
            {
                get;
                set;
            }
            /// <summary>
            /// Kept as text rather than bool, so a consumer has to compare it against the literal
            /// string it expects.
            /// </summary>
            public string onPremisesSyncEnabled
            {
                get;
                set;
            }
            public string postalCode
            {
                get;
                set;
            }
            public string preferredLanguage
            {
                get;
                set;
            }
            public string privacyProfile
            {
                get;
                set;
            }
            public List<string> securityComplianceNotificationMails
            {
                get;
                set;
            }
            public List<string> securityComplianceNotificationPhones
            {
                get;
                set;
            }
            public string state
            {
                get;
                set;
            }
            public string street
            {
                get;
                set;
            }
            /// <summary>
            /// BuildVendorInfo loops over this list and keeps only the last address. An empty list
            /// yields an empty email, and a null list makes that foreach throw
            /// NullReferenceException.
            /// </summary>
            public List<string> technicalNotificationMails
            {
                get;
                set;
            }
            /// <summary>
            /// The converter filters this list by servicePlanId and by capabilityStatus equal to
            /// "Enabled", and skips null entries. A null list makes its LINQ Where call throw
            /// ArgumentNullException.
            /// </summary>
            public List<AssignedPlan> assignedPlans
            {
                get;
                set;
            }
            public List<ProvisionedPlan> provisionedPlans
            {
                get;
                set;
            }
            public List<VerifiedDomain> verifiedDomains
            {
                get;
                set;
            }

            public class AssignedPlan
            {
                /// <summary>
                /// Stored as raw text and turned into a UTC DateTime only later, by the converter's
                /// ParseDate.
                /// </summary>
                public string assignedDateTime
                {
                    get;
                    set;
                }
                /// <summary>
                /// Compared with an exact, case-sensitive string match against "Enabled". For
                /// example, "enabled" or any other status keeps the plan out of the issuing-date
                /// search.
                /// </summary>
                public string capabilityStatus
                {
                    get;
                    set;
                }
                public string service
                {
                    get;
                    set;
                }
                public string servicePlanId
                {
                    get;
                    set;
                }
            }

            public class ProvisionedPlan
            {
                public string capabilityStatus
                {
                    get;
                    set;
                }
                public string provisioningStatus
                {
                    get;
                    set;
                }
                public string service
                {
                    get;
                    set;
                }
            }

            /// <summary>
            /// All domain attributes are strings, including the isDefault and isInitial flags.
            /// </summary>
            public class VerifiedDomain
            {
                public string capabilities
                {
                    get;
                    set;
                }
                public string isDefault
                {
                    get;
                    set;
                }
                public string isInitial
                {
                    get;
                    set;
                }
                public string name
                {
                    get;
                    set;
                }
                public string type
                {
                    get;
                    set;
                }
            }
        }
    }
    /// <summary>
    /// One flat row of an activations report. Every column, including the dates and the
    /// per-platform counts, is typed as string.
    /// </summary>
    public class ReportActivationsUserJSON
    {
        public string ReportRefreshDate
        {
            get;
            set;
        }
        public string UserPrincipalName
        {
            get;
            set;
        }
        public string DisplayName
        {
            get;
            set;
        }
        public string ProductType
        {
            get;
            set;
        }
        public string LastActivatedDate
        {
            get;
            set;
        }
        public string Windows
        {
            get;
            set;
        }
        public string Mac
        {
            get;
            set;
        }
        public string Windows10Mobile
        {
            get;
            set;
        }
        public string iOS
        {
            get;
            set;
        }
        public string Android
        {
            get;
            set;
        }
        public string ActivatedOnSharedComputer
        {
            get;
            set;
        }
    }
    /// <summary>
    /// One flat row of an active-user report. The deletion flag, the per-service license flags and
    /// all dates arrive as text, with no parsing done here.
    /// </summary>
    public class ReportActiveUserJSON
    {
        public string ReportRefreshDate
        {
            get;
            set;
        }
        public string UserPrincipalName
        {
            get;
            set;
        }
        public string DisplayName
        {
            get;
            set;
        }
        public string IsDeleted
        {
            get;
            set;
        }
        public string DeletedDate
        {
            get;
            set;
        }
        public string HasOneDriveLicense
        {
            get;
            set;
        }
        public string HasSharePointLicense
        {
            get;
            set;
        }
        public string HasSkypeForBusinessLicense
        {
            get;
            set;
        }
        public string HasYammerLicense
        {
            get;
            set;
        }
        public string HasTeamsLicense
        {
            get;
            set;
        }
        public string ExchangeLastActivityDate
        {
            get;
            set;
        }
        public string OneDriveLastActivityDate
        {
            get;
            set;
        }
        public string SharePointLastActivityDate
        {
            get;
            set;
        }
        public string SkypeForBusinessLastActivityDate
        {
            get;
            set;
        }
        public string YammerLastActivityDate
        {
            get;
            set;
        }
        public string TeamsLastActivityDate
        {
            get;
            set;
        }
        public string ExchangeLicenseAssignDate
        {
            get;
            set;
        }
        public string OneDriveLicenseAssignDate
        {
            get;
            set;
        }
        public string SharePointLicenseAssignDate
        {
            get;
            set;
        }
        public string SkypeForBusinessLicenseAssignDate
        {
            get;
            set;
        }
        public string YammerLicenseAssignDate
        {
            get;
            set;
        }
        public string TeamsLicenseAssignDate
        {
            get;
            set;
        }
        /// <summary>
        /// Holds every assigned product in a single string rather than a list, so any splitting is
        /// up to the reader.
        /// </summary>
        public string AssignedProducts
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Users response (Graph /users): only the principal name is read.
    /// </summary>
    public class UserJSON
    {
        /// <summary>
        /// Each entry becomes exactly one ILicenseInUse through ConvertLicenseAllocation.
        /// </summary>
        public List<Value> value { get; set; }
        public class Value
        {
            public string userPrincipalName { get; set; }
        }
    }
    /// <summary>
    /// Subscribed SKUs response (Graph /subscribedSkus): one value per SKU with its units and
    /// service plans.
    /// </summary>
    public class SubscribedSkusJSON
    {
        /// <summary>
        /// Each entry is converted into one package feature, and each of its service plans can
        /// become a child feature.
        /// </summary>
        public List<Value> value { get; set; }
        public class Value
        {
            public string skuId { get; set; }
            public string skuPartNumber { get; set; }
            /// <summary>
            /// Copied straight into NumberOfLicensesInUse, with no mapping.
            /// </summary>
            public int consumedUnits { get; set; }
            public PrepaidUnits prepaidUnits { get; set; }
            public List<ServicePlan> servicePlans { get; set; }

            /// <summary>
            /// Must be present: ConvertLicenseSku reads prepaidUnits.enabled directly, so a missing
            /// object raises NullReferenceException there, which is logged and rethrown.
            /// </summary>
            public class PrepaidUnits
            {
                /// <summary>
                /// Passed through GetLicenseQuantities, where exactly 1000000 becomes -99.
                /// </summary>
                public int enabled { get; set; }
            }
            /// <summary>
            /// servicePlanId is the key used to look up matching organization assignedPlans, and
            /// servicePlanName becomes the child feature's name.
            /// </summary>
            public class ServicePlan
            {
                public string servicePlanId { get; set; }
                public string servicePlanName { get; set; }
            }
        }
    }
}
