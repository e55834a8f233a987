/*
 * Parses a feature list response into Feature records and a Footer, using the header, wrapper and
 * footer helpers from ResponseMessage. The footer is read first because its cnt decides whether
 * the records before it are parsed at all. A count of zero leaves features unassigned.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages
{
    public class FeatureResponseMessage : ResponseMessage
    {        
        public IEnumerable<Feature> features { get; set; }
        public Footer footer { get; set; }

        public void Deserialize(string inputString)
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(inputString))))
            {
                Deserialize(reader);
            }
        }

        public void Deserialize(StreamReader inputStreamReader)
        {
            string inputString = inputStreamReader.ReadToEnd();
            

            inputString = RemoveHeader(inputString);
            inputString = RemoveDataWrapper(inputString);

            int startFooterIndex = 0;
            // The footer must be the last object and must hold no nested object, since its start
            // is taken as the last '{' in the text.
            string footerString = GetFooterString(inputString, out startFooterIndex);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            this.footer = serializer.Deserialize<Footer>(footerString);

            // int.Parse throws FormatException or ArgumentNullException when cnt is not a number
            // or is missing.
            if (int.Parse(this.footer.cnt) > 0)
            {
                inputString = inputString.Remove(startFooterIndex);
                int index = inputString.LastIndexOf(",");
                inputString = inputString.Remove(index, 1);

                inputString = inputString.Trim();

                string jsonArray = string.Format("{0}{1}{2}", "[", inputString, "]");

                this.features = serializer.Deserialize<List<Feature>>(jsonArray);
            }
        }
    }
}
