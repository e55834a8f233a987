/*
 * Start response that adds a PortDataCompletionStatus to the common log uploading response.
 */
using BravaTia.Server.Enums;
using FluentNHibernate.Utils;

namespace BravaTia.Server.Services.DataContracts
{
    public class LogsUploadingStartResponse: LogsUploadingBaseResponse
    {        
        public PortDataCompletionStatus Status { get; set; }
    }
}
