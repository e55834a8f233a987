/*
 * Wraps a subquery as an EXISTS node in the HQL item tree, and the base visitor walks into that
 * subquery.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;

    #endregion

    public sealed class HqlExists : IHqlItem
    {
        #region Constructors

        internal HqlExists(IHqlItem subquery)
        {
            // Rejecting null here means Subquery is never null, so visitors can descend without
            // checking.
            if (subquery == null)
            {
                throw new ArgumentNullException(nameof(subquery));
            }

            Subquery = subquery;
        }

        #endregion

        #region Properties

        public IHqlItem Subquery { get; }

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Exists;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }

            // The static type of this is HqlExists, so the call binds to the visitor's HqlExists
            // overload.
            visitor.Visit(this);
        }

        #endregion
    }
}
