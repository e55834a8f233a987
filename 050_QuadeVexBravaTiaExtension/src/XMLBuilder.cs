/*
 * Builds the two outgoing XML messages. Both use the ULM/MESSAGE/PARAM layout XmlAnalyzer reads,
 * plus a SENDER element with the current process id and name. The MESSAGE type attribute names the
 * message, and its PARAM children are told apart by their own type attribute. Each call builds a
 * new document and returns its markup without an XML declaration.
 */
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Shared.Enums;
using System;
using System.Globalization;
using System.Xml;
using QuadeVex.BravaTia.Extension;
using System.Windows.Forms;
using System.Diagnostics;

namespace QuadeVex.BravaTia.Extension
{
    public class XMLBuilder
    {
        /// <summary>
        /// Reports closing as CLOSE_VIA_EXTENSION with the params docpath, reason, executablepath
        /// and closingtime, in that order.
        /// </summary>
        public static String BuildShutdownMessage(String documentPath, ShutdownReasons reason, String executablePath)
        {
            XmlDocument message = new XmlDocument();

            XmlElement uLMElement = message.CreateElement("ULM");

            XmlElement sender = message.CreateElement("SENDER");
            String processID = Process.GetCurrentProcess().Id.ToString();
            String processName = Process.GetCurrentProcess().ProcessName;
            sender.SetAttribute("process_id", processID);
            sender.SetAttribute("process_name", processName);
            uLMElement.AppendChild(sender);

            XmlElement messageElement = message.CreateElement("MESSAGE");
            messageElement.SetAttribute("type", MessageTypes.CLOSE_VIA_EXTENSION.ToString());
            XmlElement param = message.CreateElement("PARAM");
            param.SetAttribute("type", "docpath");
            param.InnerText = documentPath;
            messageElement.AppendChild(param);

            param = message.CreateElement("PARAM");
            param.SetAttribute("type", "reason");
            param.InnerText = reason.ToString();
            messageElement.AppendChild(param);

            param = message.CreateElement("PARAM");
            param.SetAttribute("type", "executablepath");
            param.InnerText = executablePath;
            messageElement.AppendChild(param);

            param = message.CreateElement("PARAM");
            param.SetAttribute("type", "closingtime");
            // closingtime is the value Tools.Date2Num gives for the current time, rounded up to a
            // whole number before formatting.
            param.InnerText = Convert.ToString(Math.Ceiling(Tools.Date2Num(DateTime.Now)));
            messageElement.AppendChild(param);

            uLMElement.AppendChild(messageElement);
            message.AppendChild(uLMElement);

            return message.OuterXml;
        }

        /// <summary>
        /// Reports a LICENSE message with one product param per list entry, or none when the list
        /// is null, followed by idletime, cpucount and iocount.
        /// </summary>
        public static String BuildCycleInfoMessage(String[] productsList, double idleTimeInSeconds, float cpuCounter, float ioCounter)
        {
            XmlDocument message = new XmlDocument();

            XmlElement uLMElement = message.CreateElement("ULM");

            XmlElement sender = message.CreateElement("SENDER");
            String processID = Process.GetCurrentProcess().Id.ToString();
            String processName = Process.GetCurrentProcess().ProcessName;
            sender.SetAttribute("process_id", processID);
            sender.SetAttribute("process_name", processName);
            uLMElement.AppendChild(sender);

            XmlElement messageElement = message.CreateElement("MESSAGE");
            messageElement.SetAttribute("type", MessageTypes.LICENSE.ToString());
           
            XmlElement param;
            if (productsList != null)
            {
                for (int i = 0; i < productsList.Length; i++)
                {
                    param = message.CreateElement("PARAM");
                    param.SetAttribute("type", "product");
                    param.InnerText = productsList[i];
                    messageElement.AppendChild(param);
                }
            }

            param = message.CreateElement("PARAM");
            param.SetAttribute("type", "idletime");
            // Idle seconds are rounded up, so 12.2 becomes 13 and 0 stays 0; the result is
            // integral, so no decimal separator appears.
            param.InnerText = Convert.ToString(Math.Ceiling(idleTimeInSeconds));
            messageElement.AppendChild(param);

            param = message.CreateElement("PARAM");
            param.SetAttribute("type", "cpucount");
            // The en-GB culture makes the decimal separator a period whatever the machine culture:
            // 3.75 gives "3.75". The IO counter below uses the same culture.
            param.InnerText = Convert.ToString(cpuCounter, CultureInfo.GetCultureInfo("en-GB"));
            messageElement.AppendChild(param);

            param = message.CreateElement("PARAM");
            param.SetAttribute("type", "iocount");
            param.InnerText = Convert.ToString(ioCounter, CultureInfo.GetCultureInfo("en-GB"));
            messageElement.AppendChild(param);

            uLMElement.AppendChild(messageElement);
            message.AppendChild(uLMElement);

            return message.OuterXml;
        }
    }
}
