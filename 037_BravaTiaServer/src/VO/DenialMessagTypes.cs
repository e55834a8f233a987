/*
 * Groups an error message with its major and minor error codes and a denial category.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    public class DenialMessagTypes
    {
        public string ErrMessage { get; set; }
        public int MajorError { get; set; }
        public int MinorError { get; set; }
        public DenialCategory DenialCategory { get; set; }
    }    
}
