/*
 * Splits MSC token usage reported under the main token feature into per-component features. For
 * each in-use entry, the component name is cut out of its password text. A feature for that
 * component is found or created in the result, with the main token feature as parent, and the
 * entry's license count is added to it. Every entry is then also passed to the base handling.
 */
using BravaTia.LicenseManager.Plugin.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.MSC
{
    public class MSCOutputAnalyzer : FLEXlmLicenseAnalyzer
    {
        private static string PASSWORD_FEATURE_PATTERN = @"(?<Password>.*)(?<MainToken>@MainTokenPlaceHolder):(?<Feature>.*)";

        protected IParamsCache ParamsCache { get; set; }

        public MSCOutputAnalyzer(IParamsCache paramsCache)
        {
            ParamsCache = paramsCache;
        }

        protected override void HandleLicenseInUseResult( List<ILicenseManagerFeature> result, ILicenseInUse licInUse, ILicenseManagerFeature currentFeature)
        {
            string featureName = "";
            if (licInUse.Password != null)
            {
                featureName = ExtractFeatureNameFromPassword(licInUse);
            }

            if (!string.IsNullOrEmpty(featureName) && ParamsCache.MainTokenName.Equals(currentFeature.Name)) //tokens license and license in use has sub feature.
            {
                // SingleOrDefault throws if the result already holds two features with this name.
                var feature = result.Where(lic => lic.Name.Equals(featureName)).SingleOrDefault();
                if (feature == null)
                {
                    feature = new LicenseManagerFeature();
                    feature.LicenseType = currentFeature.LicenseType;
                    feature.Name = featureName;
                    feature.ParentPackage = currentFeature;
                    // The component inherits quantity, license type and error state from the main
                    // token feature.
                    feature.Quantity = currentFeature.Quantity;
                    feature.ErrorMessage = currentFeature.ErrorMessage;
                    feature.ErrorType = currentFeature.ErrorType;
                    feature.ActiveLicenses = new List<ILicenseInUse>();
                    result.Add(feature);
                }

                feature.NumberOfLicensesInUse += licInUse.NumOfLicenses;
                feature.ActiveLicenses.Add(licInUse);
            }

            base.HandleLicenseInUseResult(result, licInUse, currentFeature);
        }

        public string ExtractFeatureNameFromPassword(ILicenseInUse licInUse)
        {
            string featureName = string.Empty;
            var complete_pattern = PASSWORD_FEATURE_PATTERN.Replace("@MainTokenPlaceHolder", ParamsCache.MainTokenName);
            if (Regex.IsMatch(licInUse.Password, complete_pattern))
            {
                var match = Regex.Match(licInUse.Password, complete_pattern);
                // The entry's password is cut down to the trimmed text before the main token, and
                // the base handler sees this shorter value. Example: "abc MSCONE:NASTRAN" with
                // main token MSCONE leaves Password "abc" and returns "NASTRAN".
                licInUse.Password = match.Groups["Password"].Value.Trim();
                featureName = match.Groups["Feature"].Value;
            }

            return featureName;
        }
    }
}
