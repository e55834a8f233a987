using System;
using System.Xml;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class LogsUploaderKeepAlive : BaseBrokerPortMessage, IBaseLogsUploaderMessage
    {
        /// <summary>
        /// Never assigned in this class, so it always holds DateTime.MinValue.
        /// </summary>
        private DateTime KeepAliveTimeUTC { get; set; }

        /// <summary>
        /// Fills the sender fields straight from the request; Offline is always false.
        /// </summary>
        internal void Init(LogsUploadingKeepAliveRequest request)
        {
            SendingCustomer = request.BaseInfo.CustomerId;
            SendingHost = request.SendingHost;
            SendingPort = Convert.ToString(request.SendingPort);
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
