/*
 * Maps deserialized subscription, user and organization data onto the plugin's license interfaces.
 * A SKU becomes a Package feature, a service plan becomes a child Feature linked to its package,
 * and a user becomes one cloud license in use. Issuing dates come from the organization's Enabled
 * assigned plans, parsed to UTC, with the earliest one kept. Each expiration entry also carries a
 * text summary of the organization. Every conversion logs and rethrows on failure instead of
 * returning a partial object.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Office365Cloud.JSON;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.Office365Cloud.Office365Cloud
{
    public class Office365CloudConverter
    {
        /// <summary>
        /// One shared logger for every static method here, created when the class is first used.
        /// </summary>
        private static ILog _logger = PluginLogger.Instance();
        private static readonly string _vendor = "Office 365 Cloud";

        /// <summary>
        /// Quantity has to be set before ExpirationDates, because the expiration entry copies
        /// licenseFeature.Quantity, which is the already mapped value. For example, enabled =
        /// 1000000 gives Quantity -99 on both the feature and its expiration entry.
        /// </summary>
        public static ILicenseManagerFeature ConvertLicenseSku(SubscribedSkusJSON.Value licenseProduct, OrganizationJSON.Value organization)
        {

            ILicenseManagerFeature licenseFeature = new LicenseManagerFeature();
            try
            {
                string name = licenseProduct.skuPartNumber;
                licenseFeature.Name = name;
                licenseFeature.Vendor = _vendor;
                licenseFeature.NumberOfLicensesInUse = licenseProduct.consumedUnits;
                licenseFeature.Quantity = GetLicenseQuantities(licenseProduct.prepaidUnits.enabled);
                licenseFeature.LicenseType = LicenseTypes.CLOUD;
                licenseFeature.ExpirationDates = GetExpirationDatesForSku(licenseProduct, organization, licenseFeature.Quantity);
                licenseFeature.FeatureKind = FeatureKind.Package;
            }
            catch (Exception ex)
            {
                _logger.Error("Error converting Office 365 cloud license to feature", ex);
                throw;
            }
            return licenseFeature;
        }


        /// <summary>
        /// Each user counts as one license, and the principal name serves as both the user and the
        /// workstation name. A null user throws inside the try, and the exception is logged and
        /// rethrown.
        /// </summary>
        public static ILicenseInUse ConvertLicenseAllocation(UserJSON.Value user)
        {
            ILicenseInUse licenseInUse = new LicenseUsage();
            try
            {
                licenseInUse.NumOfLicenses = 1;
                string userName = user.userPrincipalName;
                licenseInUse.LicenseUser = new User(userName);
                licenseInUse.WorkstationName = userName;
                licenseInUse.LicenseType = LicenseTypes.CLOUD;
            }
            catch (Exception ex)
            {
                _logger.Error("Error converting Office 365 cloud allocation to license in use", ex);
                throw;
            }

            return licenseInUse;
        }

        /// <summary>
        /// Builds a fresh dictionary on each call, mapping SKU or plan codes to display names.
        /// Lookups against it use the default comparer, so they are case-sensitive.
        /// </summary>
        private static Dictionary<string, string> InitDictionaryProducts()
        {
            Dictionary<String, String> dictProducts = new Dictionary<String, String>(){
                 { "O365_BUSINESS_PREMIUM","Office 365 Business Premium"},
                 { "KAIZALA_O365_P2","Kaizala for Office 365"},
                 { "STREAM_O365_SMB","Stream for Office 365"},
                 { "Deskless","Microsoft StaffHub"},
                 { "BPOS_S_TODO_1","To-Do (Plan 1)"},
                 { "MICROSOFTBOOKINGS","Microsoft Bookings"},
                 { "FORMS_PLAN_E1","Microsoft Forms (Plan E1)"},
                 { "FLOW_O365_P1","Flow for Office 365"},
                 { "POWERAPPS_O365_P1","PowerApps for Office 365"},
                 { "O365_SB_Relationship_Management","Outlook Customer Manager"},
                 { "TEAMS1","Microsoft Teams"},
                 { "PROJECTWORKMANAGEMENT","Microsoft Planner"},
                 { "SWAY","Sway"},
                 { "INTUNE_O365","Mobile Device Management for Office 365"},
                 { "SHAREPOINTWAC","Office Online"},
                 { "OFFICE_BUSINESS","Office 365 Business"},
                 { "YAMMER_ENTERPRISE","Yammer Enterprise"},
                 { "EXCHANGE_S_STANDARD","Exchange Online (Plan 1)"},
                 { "MCOSTANDARD","Skype for Business Online (Plan 2)"},
                 { "SHAREPOINTSTANDARD","SharePoint Online (Plan 1)"},
                 { "MYANALYTICS_P2","Microsoft MyAnalytics"},
                 { "DYN365BC_MS_INVOICING","Microsoft Dynamics 365"}
            };

            return dictProducts;
        }

        /// <summary>
        /// Falls back to the code itself when there is no match. For example, "TEAMS1" gives
        /// "Microsoft Teams" while "teams1" stays "teams1". A null code makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        private static string GetProductNameByCode(Dictionary<string, string> dictProducts, string productCode)
        {
            string productName = "";
            if (dictProducts.TryGetValue(productCode, out productName))
            {
                return productName;
            }
            else
            {
                return productCode;
            }

        }

        /// <summary>
        /// Only an exact match is remapped. For example, 1000000 gives -99, while 999999 and
        /// 1000001 are returned unchanged, and so are 0 and negative values.
        /// </summary>
        public static int GetLicenseQuantities(int qty)
        {
            var quantity = 0;
            // From Microsoft Docs:
            // Indicates the type of resource would be listed as a quantity greater than 1 million
            // Means unlimited licenses
            if (qty == 1000000)
                quantity = -99;
            else
                quantity = qty;
            return quantity;
        }


        /// <summary>
        /// The caller supplies the plan's total and used counts, because a ServicePlan entry
        /// carries no unit figures of its own. Quantity is assigned before the expiration dates are
        /// built, so the expiration entry repeats that total.
        /// </summary>
        public static ILicenseManagerFeature ConvertLicensePlan(SubscribedSkusJSON.Value.ServicePlan licenseProduct, OrganizationJSON.Value organization, int servicePlansQtyTotal, int servicePlansQtyUsed, ILicenseManagerFeature parentFeature)
        {
            ILicenseManagerFeature licenseFeature = new LicenseManagerFeature();
            try
            {
                string name = licenseProduct.servicePlanName;
                licenseFeature.Name = name;
                licenseFeature.Vendor = _vendor;
                licenseFeature.NumberOfLicensesInUse = servicePlansQtyUsed;
                licenseFeature.Quantity = servicePlansQtyTotal;
                licenseFeature.LicenseType = LicenseTypes.CLOUD;
                licenseFeature.ExpirationDates = GetExpirationDatesForPlan(organization, licenseFeature.Quantity, licenseProduct.servicePlanId);
                licenseFeature.FeatureKind = FeatureKind.Feature;
                licenseFeature.ParentPackage = parentFeature;
            }
            catch (Exception ex)
            {
                _logger.Error("Error converting Office 365 cloud license to feature", ex);
                throw;
            }
            return licenseFeature;
        }

        /// <summary>
        /// Always returns exactly one entry, keyed by the plan id. If no Enabled assignment
        /// matches, IssuingDate is left unset instead of being filled in.
        /// </summary>
        private static List<IExpirationDate> GetExpirationDatesForPlan(OrganizationJSON.Value organization, int quantity, string servicePlanId)
        {
            try
            {
                List<DateTime> assignedPlansDates = new List<DateTime>();
                foreach (OrganizationJSON.Value.AssignedPlan assignedPlan in organization.assignedPlans.Where(p => p != null && p.servicePlanId == servicePlanId && p.capabilityStatus == "Enabled").ToList<OrganizationJSON.Value.AssignedPlan>())
                {
                    assignedPlansDates.Add(ParseDate(assignedPlan.assignedDateTime));
                }

                List<IExpirationDate> expirationDates = new List<IExpirationDate>();
                if (assignedPlansDates.Count > 0)
                {
                    // Keeps the earliest assignment as the issuing date. For example, two Enabled
                    // entries for the same plan yield the older of their two parsed UTC times.
                    DateTime purchaseDate = assignedPlansDates.Min(p => p);
                    FeatureExpirationDate expirationDateMin = new FeatureExpirationDate
                    {
                        Quantity = quantity,
                        IssuingDate = purchaseDate,
                        SN = servicePlanId,
                        VendorInfo = BuildVendorInfo(organization)
                    };
                    expirationDates.Add(expirationDateMin);
                }
                else
                {
                    FeatureExpirationDate expirationDateMin = new FeatureExpirationDate
                    {
                        Quantity = quantity,
                        SN = servicePlanId,
                        VendorInfo = BuildVendorInfo(organization)
                    };
                    expirationDates.Add(expirationDateMin);
                }
                return expirationDates;
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting expiration dates for plan: " + servicePlanId, ex);
                throw;
            }
        }



        /// <summary>
        /// Collects dates across all plans of the SKU, so a plan listed twice only adds duplicate
        /// dates and leaves the minimum unchanged. A null servicePlans list makes the outer foreach
        /// throw NullReferenceException, which is logged and rethrown.
        /// </summary>
        private static List<IExpirationDate> GetExpirationDatesForSku(SubscribedSkusJSON.Value licenseProduct, OrganizationJSON.Value organization, int quantity)
        {
            try
            {
                // For each service plan of the product we check if there is an assignedPlan on organization level (inherited from product).
                // This means that a service plan is effectively assigned to an organization, although we do not know to which user.
                // Because we save only one expiration date, we take the minimum assignedDateTime of all possible service plans of the product.
                List<DateTime> assignedPlansDates = new List<DateTime>();
                foreach (var servicePlan in licenseProduct.servicePlans)
                {
                    foreach (OrganizationJSON.Value.AssignedPlan assignedPlan in organization.assignedPlans.Where(p => p != null && p.servicePlanId == servicePlan.servicePlanId && p.capabilityStatus == "Enabled").ToList<OrganizationJSON.Value.AssignedPlan>())
                    {
                        assignedPlansDates.Add(ParseDate(assignedPlan.assignedDateTime));
                    }
                }
                // Stays null when no plan of the SKU has an Enabled assignment, and that null is
                // carried into IssuingDate.
                DateTime? purchaseDate = null;
                if (assignedPlansDates.Count > 0)
                    purchaseDate = assignedPlansDates.Min(p => p);
                FeatureExpirationDate expirationDateMin = new FeatureExpirationDate()
                {
                    Quantity = quantity,
                    IssuingDate = purchaseDate,
                    SN = licenseProduct.skuId,
                    VendorInfo = BuildVendorInfo(organization)
                };
                return new List<IExpirationDate> { expirationDateMin };
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting expiration dates for product: " + licenseProduct.skuId, ex);
                throw;
            }
        }

        /// <summary>
        /// Produces text such as "Organization: A, Status: B, Contact: C;D;E email: F". String
        /// concatenation turns a null field into an empty segment. There is no comma before
        /// "email".
        /// </summary>
        private static string BuildVendorInfo(OrganizationJSON.Value organization)
        {
            StringBuilder vendorInfo = new StringBuilder();
            var email = "";
            // Overwrites on each pass, so only the last address in the list survives.
            foreach (var model in organization.technicalNotificationMails)
            {
                email = model;
            }

            vendorInfo.Append("Organization: " + organization.displayName);
            vendorInfo.Append(", Status: " + organization.state);
            vendorInfo.Append(", Contact: " + organization.city + ";" + organization.street + ";" + organization.postalCode);
            vendorInfo.Append(" email: " + email);
            return vendorInfo.ToString();
        }

        /// <summary>
        /// DateTime.Parse uses the current culture. ToUniversalTime treats a value of unspecified
        /// kind as local time, so a string without an offset is shifted by the machine's offset,
        /// while one ending in "Z" comes back as the same instant in UTC. Parse failures are logged
        /// with the raw text and rethrown, which aborts the whole expiration lookup.
        /// </summary>
        private static DateTime ParseDate(string dateToParse)
        {
            DateTime parsedDate;
            try
            {
                parsedDate = DateTime.Parse(dateToParse);
                parsedDate = parsedDate.ToUniversalTime();
            }
            catch (Exception ex)
            {
                _logger.Error("Error parsing the datetime: " + dateToParse, ex);
                throw;
            }
            return parsedDate;
        }
    }
}
