/*
 * Represents a two-operand node, logical, comparison or arithmetic, as left and right operands
 * plus an EHqlOperator tag. The constructor is private, so instances come only from the static
 * factories, each of which fixes the tag. NodeType reports BinaryOperator for every tag, so
 * OperatorType is what tells the kinds apart when a visitor receives the node.
 */
using System;

namespace SeltaNo.DbCore.HqlLayer
{
    public class HqlBinaryOperator: IHqlItem
    {
        /// <summary>
        /// Throws for a null operand on either side, so every factory and every Hql helper that
        /// builds on it throws ArgumentNullException when an operand is missing.
        /// </summary>
        private HqlBinaryOperator(IHqlItem left, IHqlItem right, EHqlOperator operatorType)
        {
            if (left == null)
            {
                throw new ArgumentNullException(nameof(left));
            }
            if (right == null)
            {
                throw new ArgumentNullException(nameof(right));
            }

            Left = left;
            Right = right;
            OperatorType = operatorType;
        }

        public IHqlItem Left { get; }

        public IHqlItem Right { get; }

        public EHqlOperator OperatorType { get; }

        public static HqlBinaryOperator And(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.And);
        }

        /// <summary>
        /// Lets two binary nodes combine as a &amp; b into an And node. It applies only when both
        /// sides are typed as HqlBinaryOperator; other items need the And method.
        /// </summary>
        public static HqlBinaryOperator operator &(HqlBinaryOperator left, HqlBinaryOperator right) => And(left, right);

        public static HqlBinaryOperator Or(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.Or);
        }

        public static HqlBinaryOperator Equal(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.Equal);
        }

        public static HqlBinaryOperator NotEqual(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.NotEqual);
        }

        public static HqlBinaryOperator LessThan(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.LessThan);
        }

        public static HqlBinaryOperator LessOrEqual(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.LessOrEqual);
        }

        public static HqlBinaryOperator GreaterThan(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.GreaterThan);
        }

        public static HqlBinaryOperator GreaterOrEqual(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.GreaterOrEqual);
        }

        public static HqlBinaryOperator Add(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.Addition);
        }

        public static HqlBinaryOperator Substract(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.Subtraction);
        }

        public static HqlBinaryOperator Multiply(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.Multiplication);
        }

        public static HqlBinaryOperator Divide(IHqlItem left, IHqlItem right)
        {
            return new HqlBinaryOperator(left, right, EHqlOperator.Division);
        }

        /// <summary>
        /// Explicit interface members, so NodeType and Accept are reachable only through an
        /// IHqlItem reference.
        /// </summary>
        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.BinaryOperator;

        /// <summary>
        /// A null visitor throws; otherwise the visitor's Visit overload for this type handles the
        /// node.
        /// </summary>
        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }
            visitor.Visit(this);
        }
    }
}
