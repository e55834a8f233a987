/*
 * Extends FLEXlm in-use handling for Rational token licenses. The sub-feature a user took through
 * the main token is read from the text after the Password field's first word and counted under its
 * own result entry. The record then still goes to the base handler; MainTokenName comes from the
 * IParamsCache passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class RationalLicenseAnalyzer : FLEXlmLicenseAnalyzer
    {
        protected IParamsCache ParamsCache { get; set; }

        public RationalLicenseAnalyzer(IParamsCache paramsCache) : base()
        {
            this.ParamsCache = paramsCache;
        }

        protected override void HandleLicenseInUseResult(List<ILicenseManagerFeature> result, ILicenseInUse licInUse, 
            ILicenseManagerFeature currentFeature)
        {
            if (licInUse == null)
            {
                return;
            }

            string subFeature = null;
            if (licInUse.Password != null)
            {
                // At most two parts: the first word stays as the password and the rest is the
                // sub-feature text, so "pw CAD#x" leaves password "pw" and sub-feature "CAD".
                string[] args = licInUse.Password.Split(" ".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length > 1)
                {
                    licInUse.Password = args[0];
                    subFeature = FLEXlmTools.GetFirstPart(args[1], '#');
                    // Empty means the text began with '#', so it is read as a JAZZ statement and
                    // named JazzToken when its server part starts with JAZZ.
                    if (string.IsNullOrEmpty(subFeature))
                    {
                        var jazzStruct = RationalJAZZHelper.ReadRationalStructure(args[1]);
                        if (jazzStruct != null && !string.IsNullOrEmpty(jazzStruct.Server) &&
                            jazzStruct.Server.StartsWith("JAZZ", StringComparison.OrdinalIgnoreCase))
                        {
                            subFeature = "JazzToken";
                        }
                    }
                    else if (subFeature.StartsWith(licInUse.LicenseUser.UserName + "_"))
                    {
                        // A "user_" prefix is dropped, so for user name "u1" the text "u1_CAD"
                        // becomes "CAD".
                        subFeature = subFeature.Substring((licInUse.LicenseUser.UserName + "_").Length);
                    }
                    else if (subFeature.Contains ("#u#" + licInUse.LicenseUser.UserName + "#u#"))
                    {
                        subFeature = subFeature.TrimEnd(("#u#" + licInUse.LicenseUser.UserName + "#u#").ToCharArray());
                    }
                }
            }

            if (licInUse.LicenseUser != null && licInUse.LicenseUser.UserName != null)
            {
                // Runs after the sub-feature steps, which compare against the full, untrimmed user
                // name.
                licInUse.LicenseUser.UserName = FLEXlmTools.GetFirstPart(licInUse.LicenseUser.UserName, '#');
            }

            if (!string.IsNullOrEmpty(subFeature) && currentFeature.Name.Equals(this.ParamsCache.MainTokenName))
            {
                // SingleOrDefault throws if result already holds two features with this name, so
                // names there must stay unique.
                var subFeatureMatch = result.Where(lic => lic.Name.Equals(subFeature)).SingleOrDefault();
                if (subFeatureMatch == null)
                {
                    // A sub-feature seen for the first time inherits type, quantity and error
                    // state from the main token and points to it as its parent package.
                    subFeatureMatch = new LicenseManagerFeature();
                    subFeatureMatch.LicenseType = currentFeature.LicenseType;
                    subFeatureMatch.Name = subFeature;
                    subFeatureMatch.ParentPackage = currentFeature;
                    subFeatureMatch.Quantity = currentFeature.Quantity;
                    subFeatureMatch.ErrorMessage = currentFeature.ErrorMessage;
                    subFeatureMatch.ErrorType = currentFeature.ErrorType;
                    subFeatureMatch.ActiveLicenses = new List<ILicenseInUse>();
                    result.Add(subFeatureMatch);

                }

                subFeatureMatch.NumberOfLicensesInUse += licInUse.NumOfLicenses;
                subFeatureMatch.ActiveLicenses.Add(licInUse);
            }
            // The base handler still records licInUse on currentFeature, so a sub-feature checkout
            // is counted both there and on the sub-feature entry.
            base.HandleLicenseInUseResult(result, licInUse, currentFeature);
        }
    }
}
