/*
 * Builds the two XML messages the server sends to agents. Both have a ULM root holding a TARGET
 * element, which names the process by id and name, followed by one MESSAGE element. That element's
 * type attribute is the MessageTypes value, and its PARAM children carry typed values as text.
 */
using System.Xml;
using QuadeVex.ULM.Server.VO;
using QuadeVex.ULM.Shared.Enums;

namespace QuadeVex.ULM.Server
{
    public class XMLBuilder
    {
        /// <summary>
        /// Builds a policy message
        /// </summary>
        /// <param name="agentProcess"></param>
        /// <param name="cycleTime"></param>
        /// <returns></returns>
        public static string BuildPolicyMessage(AgentProcess agentProcess, int cycleTime)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("ULM");
            // create targets
            XmlElement target = xmlDoc.CreateElement("TARGET");
            target.SetAttribute("process_id", agentProcess.ProcessID.ToString());
            target.SetAttribute("process_name", agentProcess.ProcessName);
            root.AppendChild(target);
            //create message
            XmlElement message = xmlDoc.CreateElement("MESSAGE");
            // The policy carries one PARAM holding the cycle time as given; the server passes its
            // extension cycle time in milliseconds, which is 60000 for the one-minute default.
            message.SetAttribute("type", MessageTypes.POLICY.ToString());
            XmlElement parameter = xmlDoc.CreateElement("PARAM");
            parameter.SetAttribute("type", "cycletime");
            parameter.InnerText = cycleTime.ToString();
            message.AppendChild(parameter);
            root.AppendChild(message);
            // The root is attached only after its children are built. No XML declaration is added,
            // so OuterXml starts at the ULM element.
            xmlDoc.AppendChild(root);
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds a shutdown message
        /// </summary>
        /// <param name="agentProcess"></param>
        /// <param name="overrideExistingProject"></param>
        /// <param name="tempProjectsLocation"></param>
        /// <returns></returns>
        public static string BuildShutdownMessage(AgentProcess agentProcess, bool overrideExistingProject, string tempProjectsLocation)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("ULM");
            // create targets
            XmlElement target = xmlDoc.CreateElement("TARGET");
            target.SetAttribute("process_id", agentProcess.ProcessID.ToString());
            target.SetAttribute("process_name", agentProcess.ProcessName);
            root.AppendChild(target);
            //create message
            XmlElement message = xmlDoc.CreateElement("MESSAGE");
            message.SetAttribute("type", MessageTypes.SELFSHUTDOWN.ToString());
            XmlElement parameter = xmlDoc.CreateElement("PARAM");
            parameter.SetAttribute("type", "overrideexistingproject");
            // The bool's ToString writes True or False.
            parameter.InnerText = overrideExistingProject.ToString();
            message.AppendChild(parameter);
            parameter = xmlDoc.CreateElement("PARAM");
            parameter.SetAttribute("type", "tempprojectslocation");
            // The location goes out exactly as configured; no token in it is expanded on this
            // side.
            parameter.InnerText = tempProjectsLocation;
            message.AppendChild(parameter);
            root.AppendChild(message);
            xmlDoc.AppendChild(root);
            return xmlDoc.OuterXml;
        }
    }
}
