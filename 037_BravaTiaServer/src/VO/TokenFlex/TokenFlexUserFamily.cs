using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.VO.TokenFlex
{
    /// <summary>
    /// A (user, product family) pair, the key tokens are charged per. Two pairs are equal when
    /// they have the same user ID and the same family (by family ID, since the same family may be
    /// loaded as different objects).
    /// </summary>
    public class TokenFlexUserFamily
    {
        public int UserID { get; set; }
        public TFlexFamily Family { get; set; }

        public override bool Equals(object obj)
        {
            return TokenFlexUserFamilyComparer.Instance.Equals(this, obj as TokenFlexUserFamily);
        }

        public override int GetHashCode()
        {
            return TokenFlexUserFamilyComparer.Instance.GetHashCode(this);
        }
    }
}
