/*
 * Extension methods that build HQL comparison nodes by handing both operands to the matching Hql
 * factory method.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    /// <summary>
    /// Comparison shorthands the DAL writes as item.EqualTo(value), left.GreaterThan(right) ...; plain values are
    /// bound as parameters.
    /// </summary>
    public static class HqlOperatorExtensions
    {
        public static HqlBinaryOperator EqualTo(this IHqlItem left, object value)
        {
            return Hql.Equal(left, Hql.Value(value));
        }

        /// <summary>
        /// Builds the same node as EqualTo, with value wrapped by Hql.Value, so either name gives
        /// identical output.
        /// </summary>
        public static HqlBinaryOperator Equal(this IHqlItem left, object value)
        {
            return Hql.Equal(left, Hql.Value(value));
        }

        /// <summary>
        /// Unlike the equality helpers, the right side is already an item and is passed on
        /// unwrapped; GreaterOrEqual below does the same.
        /// </summary>
        public static HqlBinaryOperator GreaterThan(this IHqlItem left, IHqlItem right)
        {
            return Hql.GreaterThan(left, right);
        }

        public static HqlBinaryOperator GreaterOrEqual(this IHqlItem left, IHqlItem right)
        {
            return Hql.GreaterOrEqual(left, right);
        }
    }
}
