using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.Services
{
    /// <summary>
    /// What UIService.AnalyzeRequest found out about one admin request.
    /// </summary>
    public class SoapAnalyzerResponse
    {
        public SoapAnalyzer Analyzer { get; set; }
        public BaseResponse Response { get; set; }
        public string ClientIPAddress { get; set; }
        public LoginSession LoginSession { get; set; }
        public bool RefreshACL { get; set; }
    }
}
