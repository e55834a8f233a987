/*
 * Joins an entity table with an optional On condition; the table is required.
 */
using System;
using System.Diagnostics;

namespace SeltaNo.DbCore.HqlLayer
{
    [DebuggerDisplay("JOIN {Table.Name}")]
    public sealed class HqlEntityJoin<TEntity>: IHqlJoin
    {
        internal HqlEntityJoin(HqlTable<TEntity> table, IHqlItem on = null)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            Table = table;
            On = on;
        }

        public HqlTable<TEntity> Table { get; }

        public IHqlItem On { get; }

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.EntityJoin;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Explicit mapping: IHqlJoin callers read On through Condition, which may be null.
        /// </summary>
        IHqlItem IHqlJoin.Condition => On;
    }
}
