/*
 * Splits one combined status text into four sections and hands them, in order, to the device,
 * product, feature and session parsers. The parsed results stay in the public fields.
 */
using System;
using System.Web.Script.Serialization;
using BravaTia.LicenseManager.Plugin.HASP.HASP;
using System.IO;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities;
using log4net;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages
{
    public class StatusResponseMessage
    {
        static internal readonly string SectionSeparator = "@@-----@@-----@@-----@@-----@@-----@@";
        public static string ResponseSeparator = Environment.NewLine + SectionSeparator + Environment.NewLine;

        public DeviceResponseMessage DeviceResponse = new DeviceResponseMessage();
        public ProductResponseMessage ProductResponse = new ProductResponseMessage();
        public FeatureResponseMessage FeatureResponse = new FeatureResponseMessage();
        public SessionResponseMessage SessionResponse = new SessionResponseMessage();

        public void Deserialize(StreamReader sr)
        {
              string allResponses = sr.ReadToEnd();
              // Splitting on the bare separator leaves the surrounding newlines in each section,
              // and RemoveDataWrapper trims them later. RemoveEmptyEntries drops empty pieces, so
              // fewer than four sections makes the indexing below throw IndexOutOfRangeException.
              string[] responses = allResponses.Split(new string [] { StatusResponseMessage.SectionSeparator }, StringSplitOptions.RemoveEmptyEntries );

              DeviceResponse.Deserialize(responses[0]);
              ProductResponse.Deserialize(responses[1]);
              FeatureResponse.Deserialize(responses[2]);
              SessionResponse.Deserialize(responses[3]);
        }
    }
}
