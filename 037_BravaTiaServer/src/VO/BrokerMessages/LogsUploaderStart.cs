/*
 * Marks the start of a logs upload; Init fills the base sender fields from a
 * LogsUploadingStartRequest, mirroring LogsUploaderEnd.
 */
using System;
using System.Xml;
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared.Public;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class LogsUploaderStart : BaseBrokerPortMessage, IBaseLogsUploaderMessage
    {
        internal void Init(LogsUploadingStartRequest request)
        {
            // The customer id is copied as given, without the lowercasing the XML path applies.
            SendingCustomer = request.BaseInfo.CustomerId;
            SendingHost = request.SendingHost;
            SendingPort = Convert.ToString(request.SendingPort);
            // Always online for uploads started through Init.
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
