/*
 * Holds the result of analysing license manager output: a header and lists of features, vendors
 * and server nodes, each starting out empty rather than null. Default builds a placeholder
 * analysis that carries only the raw output text. ExpirationDateToUTC is a separate pass that
 * walks every feature's expiration dates and rewrites non-UTC ones to UTC using the configured
 * time zone.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

[assembly: CLSCompliant(true)]
namespace BravaTia.LicenseManager.Plugin.Common
{
    public class LicenseManagerAnalysis : ILicenseManagerAnalysis
    {
        public ILicenseManagerHeader Header { get; set; } = new LicenseManagerHeader();
        public IList<ILicenseManagerFeature> Features { get; set; } = new List<ILicenseManagerFeature>();

        public IList<IVendorDetails> Vendors { get; set; } = new List<IVendorDetails>();

        public IList<ILicenseManagerNode> LicenseServerNodes { get; set; } = new List<ILicenseManagerNode>();

        //type of analysis
        public bool IgnoreAnalysis { get; set; }
        /// <summary>
        /// Set by Default to mark a placeholder analysis.
        /// </summary>
        public bool IsDefault { get; set; }

        public static LicenseManagerAnalysis Default(LicenseOutput output)
        {
            // The nested Header initializer sets StatusDescription on the header created by the
            // property initializer rather than on a new header.
            return new LicenseManagerAnalysis
            {
                Header = {StatusDescription =  output.Result},
                IsDefault = true
            };
        }

        /// <summary>
        /// A second call leaves converted dates alone, because ConvertTimeToUtc returns values of
        /// Utc kind.
        /// </summary>
        public void ExpirationDateToUTC(ILicenseManagerConfig config, CommandExecutionEnvironment commandExecutionEnvironment)
        {
            // Null or empty Features makes this a no-op.
            if (Features != null && Features.Count > 0)
            {
                foreach (var f in Features)
                {
                    if (f.ExpirationDates != null)
                    {
                        foreach (var p in f.ExpirationDates)
                        {
                            // Null dates, the permanent-license marker and dates already of Utc
                            // kind are skipped, so the marker still equals
                            // Tools.PERMANENT_LICENSE_EXPIRATION_DATE afterwards.
                            if (p.ExpirationDate != null && p.ExpirationDate != Tools.PERMANENT_LICENSE_EXPIRATION_DATE &&
                                p.ExpirationDate.Value.Kind != DateTimeKind.Utc)
                            {
                                try
                                {
                                    // ConvertTimeToUtc throws for a time that does not exist in
                                    // config.Timezone, such as one inside a daylight-saving gap,
                                    // or for a Local-kind value when the zone is not the local
                                    // zone.
                                    p.ExpirationDate = TimeZoneInfo.ConvertTimeToUtc(p.ExpirationDate.Value, config.Timezone);
                                }
                                catch (Exception e)
                                {
                                    PluginLogger.Instance().Error($"Failed to Convert Expiration Time ({p.ExpirationDate.Value.ToString()}) To Utc License Server is {config.BaseServer.Description}", e);
                                    // A failed date is replaced by DateTime.MinValue, so no
                                    // unconverted local time is left among the UTC values.
                                    p.ExpirationDate = DateTime.MinValue;
                                }
                            }
                        }
                    }
                }
            }
        }


    }
}
