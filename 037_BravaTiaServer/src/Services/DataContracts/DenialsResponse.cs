/*
 * Response that carries a Denials list and a separate long TotalNumOfDenials count.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class DenialsResponse : BaseResponse
    {
        public IList<Denial> Denials { get; set; }
        public long TotalNumOfDenials { get; set; }
    }
}
