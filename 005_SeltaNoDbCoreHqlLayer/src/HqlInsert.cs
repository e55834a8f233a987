/*
 * Describes an insert that fills the listed entity columns from the rows of a select. Being an
 * IHqlEntityUpdate, it can be passed to ExecuteUpdate, and the base visitor visits its columns and
 * then its select.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    public sealed class HqlInsert<TEntity> : IHqlEntityUpdate, IHqlItem
    {
        #region Constructors

        internal HqlInsert(
            IEnumerable<HqlColumn<TEntity>> columns,
            HqlSelect select)
        {
            if (columns == null)
            {
                throw new ArgumentNullException(nameof(columns));
            }

            if (select == null)
            {
                throw new ArgumentNullException(nameof(select));
            }

            // The columns are copied into a list, which keeps the given order and ignores later
            // changes to the source sequence.
            Columns = columns.ToList();
            Select = select;
        }

        #endregion

        #region Properties

        public IReadOnlyList<HqlColumn<TEntity>> Columns { get; }

        public HqlSelect Select { get; }

        #endregion

        #region IHqlItem Members

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Insert;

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
