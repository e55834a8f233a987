/*
 * Holds a literal value node whose value may be null; the shared Zero, One and Null instances are
 * reused instead of building new nodes for these literals.
 */
using System;
using System.Diagnostics;

namespace SeltaNo.DbCore.HqlLayer
{
    [DebuggerDisplay("{Value}")]
    public sealed class HqlConstant : IHqlItem
    {
        internal HqlConstant(object value)
        {
            Value = value;
        }

        public object Value { get; }

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Constant;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }
            visitor.Visit(this);
        }

        public static HqlConstant Zero { get; } = new HqlConstant(0);

        public static HqlConstant One { get; } = new HqlConstant(1);

        public static HqlConstant Null { get; } = new HqlConstant(null);

        /// <summary>
        /// Asterix is an HqlDirect, not a constant, so "*" is carried as direct text.
        /// </summary>
        public static HqlDirect Asterix { get; } = new HqlDirect("*");
    }
}
