/*
 * Deserializes unified XML from a stream into LMUnifiedResult and converts it to an analysis. Any
 * exception along the way is logged and turned into a ParsingFailed analysis instead of
 * propagating.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml.UnifiedXml
{
    internal class UnifiedXmlAnalyzerLogic
    {
        public ILicenseManagerAnalysis AnalyzeGenericResult(StreamReader sr)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = null;

            XmlTextReader reader = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LMUnifiedResult));

                reader = new XmlTextReader(sr);
                // With no resolver, external resources referenced by the document are not fetched.
                reader.XmlResolver = null;
            
                LMUnifiedResult lmUnifiedResult = (LMUnifiedResult)serializer.Deserialize(reader);

                // A null deserialization result leaves the method returning null.
                if (lmUnifiedResult != null)
                    licenseManagerAnalysis = lmUnifiedResult.ToLMResult();
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Error converting xml to objects", e);
                // Replaces any partial result with a fresh analysis whose header reports the
                // parsing failure.
                licenseManagerAnalysis = new LicenseManagerAnalysis();
                licenseManagerAnalysis.Header.Status = LicenseManagerStatus.ParsingFailed;
                licenseManagerAnalysis.Header.StatusDescription = new Execute.OutputState
                {
                    Key = OutputStateKey.OriginalApplicationParsingFailed,
                    Message = "Parsing failed. Data format is wrong. Can't convert xml."
                };
            }
            finally
            {
                // Runs on both success and failure; the null check covers an exception thrown
                // before the reader was created.
                reader?.Close();
            }

            return licenseManagerAnalysis;
        }
    }

    
}
