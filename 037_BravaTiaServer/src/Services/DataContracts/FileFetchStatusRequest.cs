/*
 * Request that pairs a file fetch TaskId with the FileFetchCommand to apply to it.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.Services.DataContracts
{
    public class FileFetchStatusRequest : BaseRequest
    {
        public int TaskId { get; set; }
        public FileFetchCommand Command { get; set; }
    }
}
