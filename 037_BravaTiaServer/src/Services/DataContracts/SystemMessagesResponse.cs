/*
 * Response that returns system messages as a plain list of strings.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class SystemMessagesResponse : BaseResponse
    {
        public List<string> Messages { get; set; }
    }
}
