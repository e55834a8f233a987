/*
 * Parses a session list response into Session records and a Footer. The string overload passes an
 * ASCII-encoded copy to the stream overload. That overload strips the header and wrapper, reads
 * the footer, and builds the sessions array only when the footer count is positive.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages
{
    public class SessionResponseMessage : ResponseMessage
    {        
        public IEnumerable<Session> sessions { get; set; }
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
            string footerString = GetFooterString(inputString, out startFooterIndex);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            this.footer = serializer.Deserialize<Footer>(footerString);

            if (int.Parse(this.footer.cnt) > 0)
            {
                // Cutting at startFooterIndex keeps only the records, still followed by the comma
                // before the footer; if no comma remains, LastIndexOf gives -1 and Remove throws.
                inputString = inputString.Remove(startFooterIndex);
                int index = inputString.LastIndexOf(",");
                inputString = inputString.Remove(index, 1);

                inputString = inputString.Trim();

                string tmp = string.Format("{0}{1}{2}", "[", inputString, "]");

                this.sessions = serializer.Deserialize<List<Session>>(tmp);
            }
        }
    }
}
