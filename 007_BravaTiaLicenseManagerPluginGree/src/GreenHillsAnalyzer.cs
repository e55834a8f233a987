/*
 * Turns the text printed by the Green Hills license tool into the plugin's analysis objects.
 * AnalyzeNodeStatus reads only the first output line through
 * GreenHillsLicenseOutputParser.ParseHeader and reports the node as running when that line names
 * the node's port and host. AnalyzeOutput runs the full Parse and maps each parsed license to one
 * floating feature with its active sessions. Both paths build a fresh parser per call, and
 * PreAnalyzeGetUsagePosition tells the base class to start at byte zero with no request time.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    internal class GreenHillsAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Vendor name stamped on the single vendor entry and on every feature built from the
        /// output.
        /// </summary>
        private const string Vendor = "GHS";

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput,
            Common.LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            // Starts as down, so a header that fails to parse, a port mismatch, a host mismatch or
            // any exception all report the node as down.
            var status = LicenseManagerStatus.LM_STATUS_DOWN;

            try
            {
                GreenHillsLicenseOutputParser parser = new GreenHillsLicenseOutputParser(PluginLogger.Instance());
                var header = parser.ParseHeader(statusOutput.OutputStream);

                // Port and host must both agree; e.g. a header for port 2009 does not match a node
                // configured on 2010, even on the same host.
                if (header.Port == lmNode.Port && lmNode.SameHost(hostSynonyms))
                {
                    status = LicenseManagerStatus.LM_RUNNING_LICENSE_FILE;
                }
            }
            catch (Exception exc)
            {
                PluginLogger.Instance().Error("Error analyzing port status", exc);
            }

            PluginLogger.Instance().InfoFormat("Port status. Result: {0}", status);

            return status;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            if (licenseOutput == null)
            {
                throw new ArgumentNullException("licenseOutput");
            }

            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();

            IVendorDetails vendorDetails = new VendorDetails();
            vendorDetails.Name = Vendor;
            analysis.Vendors = new List<IVendorDetails> { vendorDetails };

            // Header status is set before parsing, but it only reaches the caller if parsing
            // succeeds, because a null parse result makes the method return null.
            ILicenseManagerHeader lmHeader = analysis.Header;
            lmHeader.RequestTimeUtc = null;
            analysis.Header.Status = LicenseManagerStatus.LM_RUNNING_LICENSE_FILE;
            analysis.Header.StatusDescription = new OutputState
            {
                Message = "ok"
            };


            GreenHillsLicenseOutputParser parser = new GreenHillsLicenseOutputParser(PluginLogger.Instance());
            // Parse returns null only for an empty stream; malformed lines make it throw, and that
            // exception is not caught here.
            var parseResult = parser.Parse(licenseOutput.OutputStream);
            if (parseResult == null)
            {
                return null;
            }

            var header = parseResult.Item1;
            var executionTime = licenseOutput.ExecutionTime;
            
            foreach (var license in parseResult.Item2)
            {
                ILicenseManagerFeature feature = new LicenseManagerFeature();
                feature.Vendor = Vendor;
                feature.Name = license.FeatureName;
                feature.ProductName = license.ProductName;
                // Counts the sessions actually parsed, which can differ from the in-use figure on
                // the license line, since the parser only logs a warning on a mismatch.
                feature.NumberOfLicensesInUse = license.LicensesInUse.Count;
                feature.Quantity = license.Quantity;
                feature.LicenseType = LicenseTypes.LT_FLOATING;

                feature.ExpirationDates = new IExpirationDate[] {
                    new FeatureExpirationDate {
                        // A missing expiration (zero or negative seconds in the output) becomes
                        // the permanent-license date, covering the full quantity.
                        ExpirationDate = license.ExpirationDate ?? Tools.PERMANENT_LICENSE_EXPIRATION_DATE,
                        Quantity = feature.Quantity
                    }
                };

                feature.ActiveLicenses = new List<ILicenseInUse>();
                foreach (var usage in license.LicensesInUse)
                {
                    ILicenseInUse usageItem = new LicenseUsage();
                    usageItem.LicenseType = feature.LicenseType;
                    usageItem.LicenseUser = new User(usage.User);
                    usageItem.WorkstationName = usage.Workstation;
                    usageItem.IP = usage.IP.ToString();
                    // Every session counts as one license and takes its server name and port from
                    // the header line, not from the node.
                    usageItem.NumOfLicenses = 1;
                    usageItem.ServerName = header.ServerName;
                    usageItem.ServerPort = header.Port;
                    usageItem.Borrowed = 0;
                    
                    // Start time is worked back from the tool's elapsed duration; e.g. an
                    // execution time of 10:00 and a duration of 1h 30m give 08:30.
                    var lmStartTime = executionTime - usage.Duration;
                    usageItem.LmStartTime = lmStartTime;
                    
                    feature.ActiveLicenses.Add(usageItem);
                }
                analysis.Features.Add(feature);
            }

            return analysis;
        }

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput,
            ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // This output gives no byte offset or request time, so analysis starts at the stream's
            // beginning.
            header.RequestTimeUtc = null;
            usageBytePosition = 0;
            return true;
        }
    }
}
