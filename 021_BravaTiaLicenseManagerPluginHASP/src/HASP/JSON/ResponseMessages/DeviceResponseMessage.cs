using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages
{
    public class DeviceResponseMessage : ResponseMessage
    {        
        public IEnumerable<Device> devices { get; set; }
        public Footer footer { get; set; }

        public void Deserialize(string inputString)
        {
            // Encoding.ASCII replaces each non-ASCII character with '?' before parsing.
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
            string footerString = GetFooterString(inputString, out startFooterIndex);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            this.footer = serializer.Deserialize<Footer>(footerString);

            if (int.Parse(this.footer.cnt) > 0)
            {
                inputString = inputString.Remove(startFooterIndex);
                // Example: '{..},{..},{footer}' is cut to '{..},{..},', and dropping that last
                // comma and adding brackets gives '[{..},{..}]'.
                int index = inputString.LastIndexOf(",");
                inputString = inputString.Remove(index, 1);

                inputString = inputString.Trim();

                string jsonArray = string.Format("{0}{1}{2}", "[", inputString, "]");

                this.devices = serializer.Deserialize<List<Device>>(jsonArray);
            }
        }
    }
}
