/*
 * Represents the SERVER root element of the unified XML and turns it into a license-manager
 * analysis. ToLMResult groups FEATURE entries by key and folds each repeat into the first-seen
 * instance: totals and in-use counts add, expiration entries merge and users are appended. The
 * merged features then go into the analysis list. Each session gets a user object and its
 * feature's license type. The header is filled from the request time and server status. Sessions
 * must be stamped this way before LicenseInUse equality or hashing is used, as both read
 * LicenseUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml.UnifiedXml
{
    [XmlRoot(ElementName = "SERVER", Namespace = "", IsNullable = false)]
    public class LMUnifiedResult
    {
        [XmlAttribute("name")]
        public string ServerName { get; set; }

        [XmlAttribute("port")]
        public string Port { get; set; }

        [XmlAttribute("request_time_utc")]
        public string ReqTimeUTC { get; set; }

        [XmlAttribute("server_status")]
        public string ServerStatus { get; set; }

        [XmlElement(ElementName = "FEATURE")]
        public List<LMResultFeature> Features { get; set; }

        public ILicenseManagerAnalysis ToLMResult()
        {
            ILicenseManagerAnalysis lmAnalysis = new LicenseManagerAnalysis();
            lmAnalysis.Features = new List<ILicenseManagerFeature>();

            // Maps each key to the first deserialized feature seen with it; repeats are folded
            // into that object in place.
            Dictionary<LMResultFeatureKey, LMResultFeature> resultFeatures = new Dictionary<LMResultFeatureKey, LMResultFeature>();

            foreach (LMResultFeature feature in Features)
            {
                var lmAnalysisFeature = feature.Key;

                if (!resultFeatures.ContainsKey(lmAnalysisFeature))
                    resultFeatures.Add(lmAnalysisFeature, feature);
                else
                {
                    // Goes through the Total setter, so Quantity follows. For example, totals 3
                    // and 2 give 5.
                    resultFeatures[lmAnalysisFeature].Total += feature.Total;

                    resultFeatures[lmAnalysisFeature].NumberOfLicensesInUse += feature.NumberOfLicensesInUse;

                    if (feature.ExpirationDates != null && feature.ExpirationDates.Count > 0)
                    {
                        if (resultFeatures[lmAnalysisFeature].ExpirationDates == null)
                            resultFeatures[lmAnalysisFeature].ExpirationDates = new List<IExpirationDate>();

                        foreach (var expDate in feature.ExpirationDates)
                        {
                            // A copy, so the repeat's own entry objects are not shared with the
                            // kept feature.
                            var newExp = new FeatureExpirationDate
                            {
                                ExpirationDate = expDate.ExpirationDate,
                                Quantity = expDate.Quantity,
                                IssuingDate = expDate.IssuingDate
                            };

                            var expKey = new FeatureExpirationKeyComparer();

                            // Entries the comparer treats as equal are folded into one; others are
                            // added as new entries.
                            if (resultFeatures[lmAnalysisFeature].ExpirationDates.Contains(newExp, expKey))
                            {
                                // The first feature's list may already hold more than one entry per
                                // expiration key, so the first matching entry takes the quantity.
                                var existingExp = resultFeatures[lmAnalysisFeature].ExpirationDates.Where((ex) => expKey.Equals(ex, newExp)).First();

                                // A -99 on either side sticks; otherwise quantities add, e.g. 4
                                // and 6 give 10.
                                if (existingExp.Quantity == -99 || newExp.Quantity == -99)
                                    existingExp.Quantity = -99;
                                else
                                    existingExp.Quantity += newExp.Quantity;
                            }
                            else
                                resultFeatures[lmAnalysisFeature].ExpirationDates.Add(newExp);
                        }
                    }

                    if (feature.ActiveLicenses != null)
                    {
                        if (resultFeatures[lmAnalysisFeature].ActiveLicenses == null)
                            resultFeatures[lmAnalysisFeature].ActiveLicenses = new List<LicenseInUse>();
                        // Users are appended without removing duplicates.
                        resultFeatures[lmAnalysisFeature].ActiveLicenses.AddRange(feature.ActiveLicenses);
                    }
                }
            }
            List<LMResultFeature> resFeatures = resultFeatures.Values.ToList();
            // Insert at i on a list that grows from empty acts as an append, keeping resFeatures
            // order.
            for (int i = 0; i < resultFeatures.Count; i++)
            {
                lmAnalysis.Features.Insert(i, resFeatures[i]);
                // Creating a List here is what makes the cast to List<ILicenseInUse> on the next
                // lines valid.
                lmAnalysis.Features[i].ActiveLicenses = new List<ILicenseInUse>();
                if (resFeatures[i].ActiveLicenses != null)
                {
                    ((List<ILicenseInUse>) lmAnalysis.Features[i].ActiveLicenses).AddRange(resFeatures[i].ActiveLicenses);
                    // Only runs when the feature has users, so a feature without users keeps an
                    // empty list.
                    UpdateSessionsList(lmAnalysis.Features[i].ActiveLicenses, lmAnalysis.Features[i].LicenseType);
                }
            }

            

            DateTime reqDateTime;
            // A missing, blank or non-numeric request time leaves the header's time as the
            // analysis created it.
            if (ReqTimeUTC != null && ReqTimeUTC.Trim() != "")
            {
                if (double.TryParse(ReqTimeUTC, out double dateDouble))
                {
                    reqDateTime = Tools.Num2Date(dateDouble, true);
                    lmAnalysis.Header.RequestTimeUtc = reqDateTime;
                }
            }

            // The match is exact and case-sensitive. Anything else, including null, is reported as
            // unsuccessful with the raw status as the message.
            if (ServerStatus == "ok")
            {
                lmAnalysis.Header.Status = LicenseManagerStatus.Success;

                lmAnalysis.Header.StatusDescription = 
                    new OutputState {
                        Key = OutputStateKey.PluginRunSuccess,
                        Message = "ok"
                    };
            }
            else
            {
                lmAnalysis.Header.Status = LicenseManagerStatus.UnSuccess;
                lmAnalysis.Header.StatusDescription = 
                    new OutputState {
                        Key = OutputStateKey.OriginalApplicationError,
                        Message = ServerStatus
                    };
            }
            return lmAnalysis;
        }

        private void UpdateSessionsList(IList<ILicenseInUse> sessions, LicenseTypes licenseType)
        {
            // Each element is cast to LicenseInUse, and the user is rebuilt from the XML name
            // attribute.
            foreach (LicenseInUse session in sessions)
            {
                session.LicenseUser = new Common.User(session.UserName);
                session.LicenseType = licenseType;
            }
        }
    }
}
