/*
 * Parses a logs node into its zero-sessions value and one LogPart per debug_log child.
 */
using System.Xml;
using System.Collections.Generic;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class LogFilesPart
    {
        /// <summary>
        /// Created empty, so it is never null even when there are no debug_log children.
        /// </summary>
        public List<LogPart> LogsParts = new List<LogPart>();
        public int ZeroSessionIndication;

        internal void Analyze(XmlNode logsNode, string[] formats)
        {
            XmlAttribute zeroSessionsAtt = logsNode.Attributes["zero_sessions_indication"];
            if (zeroSessionsAtt != null)
            {
                // int.Parse throws on a non-numeric value, and an absent attribute leaves zero.
                ZeroSessionIndication = int.Parse(zeroSessionsAtt.Value);
            }
            foreach (XmlNode node in logsNode.SelectNodes("debug_log"))
            {
                BravaTia.Server.VO.BrokerMessages.LogPart lp = new BravaTia.Server.VO.BrokerMessages.LogPart();
                lp.Analyzer(node, formats);
                LogsParts.Add(lp);
            }
        }
    }
}
