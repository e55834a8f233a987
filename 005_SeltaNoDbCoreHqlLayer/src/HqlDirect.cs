/*
 * Holds a text fragment that is kept as given rather than as a literal or parameter; the value is
 * not checked and may be null.
 */
using System;
using System.Diagnostics;

namespace SeltaNo.DbCore.HqlLayer
{
    [DebuggerDisplay("{Value}")]
    public sealed class HqlDirect : IHqlItem
    {
        internal HqlDirect(string directValue)
        {
            Value = directValue;
        }

        public string Value { get; }

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Direct;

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
