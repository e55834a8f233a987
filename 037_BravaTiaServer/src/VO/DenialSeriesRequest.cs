/*
 * Adds an integer ID to the fields inherited from BaseRequest.
 */
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO
{
    public class DenialSeriesRequest : BaseRequest
    {
        public int ID { get; set; }
    }
}
