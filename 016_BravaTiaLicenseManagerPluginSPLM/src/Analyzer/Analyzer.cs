/*
 * Turns the text output of the SPLM tool into a license analysis. Analyze reads the stream line by
 * line and hands the in-use table and each seat-count block to SPLMParse, which reads further
 * lines from the same reader. Along the way it picks up the install and expiry dates. After the
 * stream ends, UpdateAllExpDateFeatures stamps the one pair of dates found onto every feature. The
 * header starts as DOWN and becomes UNKNOWN when no feature was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.SPLM.Analyzer
{
    public class Analyzer
    {
        /// <summary>
        /// Shared by every Analyzer instance and set once by the static constructor; each analysis
        /// lists this same object as its only vendor.
        /// </summary>
        internal static IVendorDetails _splmVendor;

        private string START_DATE = "Install Date";
        private string EXPIRATION_DATE = "Expires After";
        private string EXPIRED_DATE_START_STRING = "Service Life (Remaining)";
        private string EXPIRED_DATE_STRING = "License Key Has Expired";
        private List<string> FEATURES_LINE = new List<string>() { "No. Of Concurrent Seats", "No. Of Seats" };
        /// <summary>
        /// Overwritten at the start of each Analyze call, so it holds the timezone of the most
        /// recent call on this instance.
        /// </summary>
        private TimeZoneInfo _timezone;

        static Analyzer()
        {
            _splmVendor = new VendorDetails() { Name = "SPLM" };
        }

        public ILicenseManagerAnalysis Analyze(StreamReader sr, DateTime executionTime, TimeZoneInfo timezone)
        {
            DateTime? startDate = null;
            DateTime? expDate = null;
            // True until the in-use table starts or the summary heading appears. Only while it is
            // true can a dashed line start the in-use parse, so a later dashed line is not read as
            // a second table.
            bool serverSection = true; 
            _timezone = timezone;
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
            analysis.Features = new List<ILicenseManagerFeature>();
            analysis.Header = new LicenseManagerHeader()
                    {
                        Status = LicenseManagerStatus.DOWN,
                        RequestTimeUtc = null,
                        StatusDescription = new Execute.OutputState { Key = OutputStateKey.PROCESSING_FINISHED_SUCCESSFULLY }
                    };
            analysis.Vendors = new List<IVendorDetails> { _splmVendor };
            string output = sr.ReadLine();

            while (output != null)
            {
                if (output.Contains("-----") & serverSection)
                {
                    // ParseInUse reads on from the same reader, so the loop resumes with whatever
                    // line follows the ones it consumed; the dashed line itself still goes through
                    // the prefix checks below.
                    SPLMParse.ParseInUse(sr, analysis.Features, _timezone);
                    serverSection = false;
                }

                if (serverSection) // All those lines will only run if the line is a server line
                {
                    if (output.Contains("Seat Usage Summary"))
                    {
                        serverSection = false;
                    }
                }
                // Prefixes are tested in this order and only the first match counts. An expired
                // key gets an expiry two minutes before the execution time, e.g. a run at 10:00
                // gives 09:58, so it reads as already expired.
                if(output.StartsWith(EXPIRED_DATE_START_STRING))
                {
                    if(output.EndsWith(EXPIRED_DATE_STRING))
                    {
                        expDate = executionTime.AddMinutes(-2);
                    }
                }

                else if (output.StartsWith(EXPIRATION_DATE)) 
                {
                    expDate = SPLMParse.ParseExpirationDate(output);
                }

                else if (FEATURES_LINE.Any(s => output.StartsWith(s))) 
                {
                    // Features reads the rest of the seat block from sr itself and appends what it
                    // finds to analysis.Features.
                    SPLMParse.Features(sr, output, analysis.Features);
                }

                else if (output.StartsWith(START_DATE)) 
                {
                    startDate = SPLMParse.ParseStartDate(output, _timezone);
                }

                output = sr.ReadLine();

            }

            // With no features the header goes from DOWN to UNKNOWN; otherwise this method leaves
            // it DOWN.
            if (analysis.Features.Count == 0)
            {
                analysis.Header.Status = LicenseManagerStatus.UNKNOWN;
                PluginLogger.Instance()
                    .WarnFormat(
                        "Failed to find any license in the current output file, put Server Status to UNKNOWN");
            }

            UpdateAllExpDateFeatures(startDate, expDate, analysis.Features);

            return analysis;
        }

        /// <summary>
        /// Replaces each feature's expiration list with a single entry built from the last install
        /// and expiry dates seen. Either date stays null if its line never appeared, and the
        /// quantity is the feature's own Quantity converted to int.
        /// </summary>
        private void UpdateAllExpDateFeatures(DateTime? startDate, DateTime? expDate,
            IList<ILicenseManagerFeature> featuresList)
        {
            foreach (ILicenseManagerFeature feature in featuresList)
            {
                feature.ExpirationDates = new List<IExpirationDate>();
                feature.ExpirationDates.Add(new FeatureExpirationDate
                {
                    IssuingDate = startDate,
                    ExpirationDate = expDate,
                    Quantity = Convert.ToInt32(feature.Quantity)
                });
            }
        }
    }
}
