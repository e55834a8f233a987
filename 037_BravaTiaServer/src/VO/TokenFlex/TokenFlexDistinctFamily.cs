/*
 * Data contract for a token family: the name and deprecation date are serialized, while DateTo is
 * left out of the contract.
 */
using BravaTia.Shared.VO;
using System;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO.TokenFlex
{
    [DataContract]
    public class TokenFlexDistinctFamily
    {
        [DataMember]
        public string FamilyName { get; set; }
        
        [IgnoreDataMember]
        public DateTime? DateTo { get; set; }

        [DataMember]
        public SlimDateTime DeprecatedDate { get; set; }
    }
}
