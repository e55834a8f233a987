/*
 * Holds the inner text of a status node's data child.
 */
using System.Xml;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class PortStatusPart
    {
        #region Properties

        public string Data { get; internal set ; } = string.Empty;

        #endregion Properties

        internal void Analyze(XmlNode statusNode)
        {
            // A null node or a missing data child sets Data to null, replacing the empty-string
            // default.
            Data = statusNode?.SelectSingleNode("data")?.InnerText;
        }
    }
}
