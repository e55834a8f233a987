/*
 * Shared base for the log uploading start, keep-alive and end requests, giving the sending host,
 * port and UTC send time.
 */
using BravaTia.Server.Services.DataContracts;
using System;

namespace BravaTia.Server.Services.DataContracts
{
    public class LogsUploadingBaseRequest: BaseRequest
    {
        public string SendingHost { get; set; }
        public int SendingPort { get; set; }
        public DateTime SendingTimeUTC { get; set; }
    }
}
