/*
 * Holds the ACTIVEPRODUCTS message node and queries it only when asked. GetActiveProductDetails
 * picks the PRODUCT elements for one product on one server and turns each into an ActiveProduct
 * with workstation, user and start time. ToXPathLiteral quotes both filter values so any text can
 * go into the query.
 */
using System;
using System.Collections.Generic;
using QuadeVex.BravaTia.Shared;
using System.Xml;

namespace QuadeVex.BravaTia.Client.VO
{
    public class ActiveProducts
    {
        XmlNode _messageNode;
        public ActiveProducts(XmlNode messageNode)
        {
            _messageNode = messageNode;
        }

        public List<ActiveProduct> GetActiveProductDetails(string serverName, string productName) 
        {
            List<ActiveProduct> activeProductInfo = null;

            // The // path searches the whole document that owns the stored node.
            XmlNodeList xnList = _messageNode.SelectNodes("//ULM/MESSAGE/PRODUCTS/PRODUCT[@product=" + ToXPathLiteral(productName) + " and @server_name=" + ToXPathLiteral(serverName) + "]");

            if (xnList != null)
            {
                activeProductInfo = new List<ActiveProduct>();
                for (int j = 0; j < xnList.Count; j++)
                {
                    // A PRODUCT missing workstation, username or start_time throws here.
                    // start_time must be numeric text such as "12.5", which is converted through
                    // Tools.Num2Date.
                    string pc = xnList[j].Attributes["workstation"].Value;
                    string username = xnList[j].Attributes["username"].Value;
                    string startT = xnList[j].Attributes["start_time"].Value;
                    DateTime tm = Tools.Num2Date(Convert.ToDouble(startT));
                    
                    activeProductInfo.Add(new ActiveProduct(pc, username, tm) );
                }
            }

            return activeProductInfo;
        }

        /// <summary>
        /// XPath 1.0 literals have no escape characters. Null gives ''. O'Brien gives "O'Brien". A
        /// value holding both quote kinds, such as a'b"c, becomes concat('a',"'",'b"c').
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
            {
                return "''";
            }
            if (value.IndexOf('\'') < 0)
            {
                return "'" + value + "'";
            }
            if (value.IndexOf('"') < 0)
            {
                return "\"" + value + "\"";
            }
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }
       
    }


    
}
