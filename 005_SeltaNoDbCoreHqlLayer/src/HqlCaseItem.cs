/*
 * Holds one when/then pair of a CASE expression; both parts are required, and a visitor receives
 * the pair through Accept.
 */
using System;

namespace SeltaNo.DbCore.HqlLayer
{
    public sealed class HqlCaseItem : IHqlItem
    {
        public HqlCaseItem(IHqlItem when, IHqlItem then)
        {
            if (when == null)
            {
                throw new ArgumentNullException(nameof(when));
            }
            if (then == null)
            {
                throw new ArgumentNullException(nameof(then));
            }

            When = when;
            Then = then;
        }

        public IHqlItem When { get; }

        public IHqlItem Then { get; }

        /// <summary>
        /// Unlike most nodes in this code, NodeType and Accept are public members rather than
        /// explicit interface members.
        /// </summary>
        public EHqlNodeType NodeType => EHqlNodeType.CaseItem;

        public void Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }
            visitor.Visit(this);
        }
    }
}
