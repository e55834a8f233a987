/*
 * Pairs an item with a sort direction for an ORDER BY list. Asc and Desc are the public ways to
 * build one, and the base visitor treats it as a leaf.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;

    #endregion

    public sealed class HqlOrderBy : IHqlItem
    {
        #region Constructors

        internal HqlOrderBy(IHqlItem item, EHqlOrderBy direction)
        {
            // Both factories pass through this constructor, so calling Asc or Desc with a null
            // item also throws here.
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            Item = item;
            Direction = direction;
        }

        #endregion

        #region Properties

        public IHqlItem Item { get; }

        public EHqlOrderBy Direction { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Ascending and descending nodes differ only in the stored Direction value.
        /// </summary>
        public static HqlOrderBy Asc(IHqlItem item)
        {
            return new HqlOrderBy(item, EHqlOrderBy.Asc);
        }

        public static HqlOrderBy Desc(IHqlItem item)
        {
            return new HqlOrderBy(item, EHqlOrderBy.Desc);
        }

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.OrderBy;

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
