/*
 * Parses a product list response into Product records and a ProductFooter, and finds one product
 * by three keys. Deserialize follows the same steps as the other list responses: it removes the
 * header and wrapper, reads the last object as the footer, and parses records only when the count
 * is above zero. GetProduct then searches the parsed list.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities;
using log4net;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages
{
    public class ProductResponseMessage : ResponseMessage
    {        
        public IEnumerable<Product> products { get; set; }
        public ProductFooter footer { get; set; }

        public Product GetProduct(string ndx, string ven, string haspid)
        {
            if(this.products == null)
                return null;

            // All three values must match. No match returns null, a second match makes
            // SingleOrDefault throw InvalidOperationException, and a product with a null ndx, ven
            // or haspid throws NullReferenceException when the search reaches it.
            return this.products.Where(x=> x.ndx.Equals(ndx) && x.ven.Equals(ven) && x.haspid.Equals(haspid)).SingleOrDefault();
        }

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
            this.footer = serializer.Deserialize<ProductFooter>(footerString);

            if (int.Parse(this.footer.cnt) > 0)
            {
                inputString = inputString.Remove(startFooterIndex);
                int index = inputString.LastIndexOf(",");
                // This comma separated the last product from the footer; removing it keeps a
                // trailing comma out of the array.
                inputString = inputString.Remove(index, 1);

                inputString = inputString.Trim();

                string jsonArray = string.Format("{0}{1}{2}", "[", inputString, "]");

                this.products = serializer.Deserialize<List<Product>>(jsonArray);
            }
        }
    }
}
