/*
 * A request names an alert by AlertID, and the response returns one description string.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class AlertDescriptionRequest : BaseRequest
    {
        public int AlertID { get; set; }
    }

    public class AlertDescriptionResponse : BaseResponse
    {
        public string Description { get; set; }
    }
}
