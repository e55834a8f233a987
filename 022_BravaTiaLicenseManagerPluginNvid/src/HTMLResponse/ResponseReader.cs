/*
 * Reads a saved license-manager output and splits it into a feature-usage part and a client-usage
 * part. The features are parsed first because that same list is handed to
 * ClientUsageResponse.ParseClients with the client text, and then the list is returned.
 */
namespace BravaTia.LicenseManager.Plugin.Nvidia.HTMLResponse
{
    using BravaTia.LicenseManager.Plugin.Common;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class ResponseReader
    {
        internal static readonly string SectionSeparator = "@@-----@@-----@@-----@@-----@@-----@@";
        public static string ResponseSeparator = Environment.NewLine + SectionSeparator + Environment.NewLine;

        public List<ILicenseManagerFeature> ParseResponse(StreamReader outputStream)
        {
            string fullogOutput = outputStream.ReadToEnd();

            // The split uses the bare banner, without the surrounding newlines in
            // ResponseSeparator, so each part keeps those line breaks.
            string[] sectionsarray = fullogOutput.Split(new string[] { SectionSeparator }, StringSplitOptions.None);

            // Any count other than two parts gives null. That includes a missing banner and a
            // banner that appears more than once.
            if (sectionsarray.Length != 2)
            {
                PluginLogger.Instance().ErrorFormat("Error parsing response. Missing part of the information:\r\n{0}", fullogOutput);
                return null;
            }

            // Features
            string featuresOutput = sectionsarray[0];
            FeatureUsageResponse featureUsage = new FeatureUsageResponse();
            List<ILicenseManagerFeature> features = featureUsage.ParseFeatures(featuresOutput);

            // Clients
            string clientsOutput = sectionsarray[1];
            ClientUsageResponse clientUsage = new ClientUsageResponse();
            // features may be null here when the feature part had no pages.
            clientUsage.ParseClients(clientsOutput, features);

            return features;
        }
    }
}
