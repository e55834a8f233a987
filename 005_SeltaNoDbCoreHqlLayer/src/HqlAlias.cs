/*
 * Wraps another node so that a visitor can handle it as an alias; it holds only the parent node
 * and dispatches itself through Accept.
 */
using System;

namespace SeltaNo.DbCore.HqlLayer
{
    public sealed class HqlAlias : IHqlItem
    {
        /// <summary>
        /// Internal, so instances are made through Hql.Alias; a null parent throws.
        /// </summary>
        internal HqlAlias(IHqlItem parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            Parent = parent;
        }

        public IHqlItem Parent { get; }

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Alias;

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
