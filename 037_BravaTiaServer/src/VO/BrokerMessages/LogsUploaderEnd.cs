/*
 * Marks the end of a logs upload; Init fills the base sender fields from a
 * LogsUploadingEndRequest.
 */
using System;
using System.Xml;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class LogsUploaderEnd : BaseBrokerPortMessage, IBaseLogsUploaderMessage
    {
        internal void Init(LogsUploadingEndRequest request)
        {
            // The customer id is copied as given, not lowercased as in FillBaseBrokerProperties.
            SendingCustomer = request.BaseInfo.CustomerId;
            SendingHost = request.SendingHost;
            SendingPort = Convert.ToString(request.SendingPort);
            // Always online for messages built through Init.
            Offline = false;
        }

        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            throw new NotImplementedException();
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            throw new NotImplementedException();
        }
    }
}
