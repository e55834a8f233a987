using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// The vendors that have node-locked FLEXlm licenses.
    /// </summary>
    public class GetNNUVendorsResponse : BaseResponse
    {
        public IList<string> Vendors { get; set; }
    }
}
