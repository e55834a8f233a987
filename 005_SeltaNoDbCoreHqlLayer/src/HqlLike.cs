/*
 * Represents a LIKE test of one item against a pattern held as plain text, not as an item. The
 * base visitor treats this node as a leaf and does not walk into Item.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;

    #endregion

    public sealed class HqlLike : IHqlItem
    {
        #region Constructors

        public HqlLike(IHqlItem item, String pattern)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // Only null is rejected, so any pattern string, the empty one included, is stored as
            // given.
            if (pattern == null)
            {
                throw new ArgumentNullException(nameof(pattern));
            }

            Item = item;
            Pattern = pattern;
        }

        #endregion

        #region Properties

        public IHqlItem Item { get; }

        public string Pattern { get; }

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Like;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }

            visitor.Visit(this);
        }

        #endregion
    }
}
