using System;

namespace BravaTia.Server.VO.TokenFlex
{
    /// <summary>
    /// Tokens of the closed processes of one product family (the closed processes summary chart).
    /// </summary>
    public class TokenFlexFamilySum
    {
        public string FamilyName { get; set; }
        public DateTime? DateTo { get; set; }
        public long TokensAmount { get; set; }
    }
}
