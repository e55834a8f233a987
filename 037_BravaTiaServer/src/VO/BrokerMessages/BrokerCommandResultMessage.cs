/*
 * Reads a broker's commandExecutionResult element. The header stage takes the sending host and the
 * optional port from it, and the details stage takes the command id, status and message text. The
 * XPath uses // at each step, so the element is found at any depth under ULM and MESSAGE.
 */
using System;
using System.Xml;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class BrokerCommandResultMessage : BaseBrokerPortMessage
    {
        #region Properties
        public int CommandId { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        #endregion


        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            if (message != null)
            {
                // This default is kept when the element or its port attribute is missing.
                SendingPort = "0";
                XmlNode commandExecutionResultnode = message.SelectSingleNode("//ULM//MESSAGE//commandExecutionResult");
                if (commandExecutionResultnode != null)
                {
                    //<commandExecutionResult commandId="76827" status="1" message="command executed successfully" server="license-server" />
                    SendingHost = commandExecutionResultnode.Attributes["server"].Value;
                    if (commandExecutionResultnode.Attributes["port"] != null)
                    {
                        SendingPort = commandExecutionResultnode.Attributes["port"].Value;
                    }
                }
                // Replaces any time parsed by the base stage with this process's current UTC time,
                // since this runs after FillBaseBrokerProperties.
                LmServerMessageLocalTime = DateTime.UtcNow;
            }
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            if (message != null)
            {
                XmlNode commandExecutionResultnode = message.SelectSingleNode("//ULM//MESSAGE//commandExecutionResult");
                if (commandExecutionResultnode != null)
                {
                    if (commandExecutionResultnode.Attributes["commandId"] != null)
                    {
                        // int.Parse throws on a non-numeric or out-of-range commandId.
                        CommandId = int.Parse(commandExecutionResultnode.Attributes["commandId"].Value);
                    }
                    if (commandExecutionResultnode.Attributes["status"] != null)
                    {
                        // Kept as the raw string, for example "1".
                        Status = commandExecutionResultnode.Attributes["status"].Value;
                    }
                    if (commandExecutionResultnode.Attributes["message"] != null)
                    {
                        Message = commandExecutionResultnode.Attributes["message"].Value;
                    }
                }
            }
        }
    }
}
