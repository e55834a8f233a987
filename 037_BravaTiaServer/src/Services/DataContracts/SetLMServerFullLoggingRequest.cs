/*
 * Full logging request narrowed to one LM server by ServerId.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class SetLMServerFullLoggingRequest : SetFullLoggingRequest
    {
        public int ServerId { get; set; }
    }
}
