/*
 * A license feature type with vendor prefix "slb" whose HandleUnsupportedError clears an
 * Unsupported error when any known expiration date is on or after the report date.
 */
using BravaTia.LicenseManager.Plugin.Common;
using System;
using System.Linq;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.Schlumberger
{
    public class LicenseManagerSchlumbergerFeature : LicenseManagerFeature
    {
        public static string VendorPrefix = "slb";

        public override void HandleUnsupportedError(DateTime reportDate)
        {
            if (ExpirationDates != null && ExpirationDates.Any())
            {
                // Ordering puts null dates first, so a null is picked only when every date is
                // null, and the comparison below is then false.
                DateTime? lastExpirationDate = ExpirationDates.OrderBy(ed => ed.ExpirationDate).Last().ExpirationDate;
                if(ErrorType == FeatureErrorType.Unsupported)
                {
                    if (lastExpirationDate >= reportDate)
                    {
                        ErrorType = FeatureErrorType.OK;
                    }
                }
            }

        }


        public LicenseManagerSchlumbergerFeature() : base()
        {
            //  no-op
        }

        /// <summary>
        /// Throws InvalidCastException unless feat is a LicenseManagerFeature.
        /// </summary>
        public LicenseManagerSchlumbergerFeature(ILicenseManagerFeature feat) : base((LicenseManagerFeature)feat)
        {
            //  no-op
        }
    }
}
