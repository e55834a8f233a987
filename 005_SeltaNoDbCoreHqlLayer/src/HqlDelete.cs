/*
 * Describes a delete on one entity table with an optional filter; only the table is required, and
 * a visitor receives the node through the explicit Accept.
 */
using System;

namespace SeltaNo.DbCore.HqlLayer
{
    public sealed class HqlDelete<TEntity>: IHqlEntityUpdate
    {
        /// <summary>
        /// Internal, so instances come from Hql.Delete.
        /// </summary>
        internal HqlDelete(HqlTable<TEntity> table, IHqlItem where = null)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            Table = table;
            Where = where;
        }

        public HqlTable<TEntity> Table { get; }

        public IHqlItem Where { get; }

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Delete;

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
