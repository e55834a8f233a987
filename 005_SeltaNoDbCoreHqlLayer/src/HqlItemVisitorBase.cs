/*
 * Provides a default depth-first walk over the HQL item tree that subclasses override to act on
 * chosen nodes. Composite nodes pass their children to Visit(IHqlItem), whose Accept call sends
 * each child back to the overload for its concrete type. Leaf overloads do nothing. Optional parts
 * such as Where, Having, With and On go through VisitIfNotNull. An override that still needs the
 * children visited must call the base method.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;
    using NHibernate.Util;

    #endregion

    public abstract class HqlItemVisitorBase : IHqlItemVisitor
    {
        #region Visit Members

        public virtual void Visit(HqlSelect select)
        {
            if (select == null)
            {
                throw new ArgumentNullException(nameof(select));
            }

            // From, Where and Having are visited before the columns, grouping and ordering, so a
            // subclass sees nodes in this order and not in the order of the rendered text.
            Visit(select.From);
            VisitIfNotNull(select.Where);
            VisitIfNotNull(select.Having);

            select.Columns.ForEach(Visit);
            select.GroupBy.ForEach(Visit);
            select.OrderBy.ForEach(Visit);
        }

        public virtual void Visit<TEntity>(HqlInsert<TEntity> insert)
        {
            if (insert == null)
            {
                throw new ArgumentNullException(nameof(insert));
            }

            // The target columns are visited before the source select.
            insert.Columns.ForEach(Visit);
            Visit(insert.Select);
        }

        public virtual void Visit<TEntity>(HqlUpdate<TEntity> update)
        {
            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            Visit(update.Table);
            update.Setters.ForEach(Visit);
            VisitIfNotNull(update.Where);
        }

        public virtual void Visit<TEntity>(HqlDelete<TEntity> delete)
        {
            // A delete visits its table, then its optional filter.
            Visit(delete.Table);
            VisitIfNotNull(delete.Where);
        }

        /// <summary>
        /// Tables, columns, set expressions, order-by items, LIKE tests, constants, direct text,
        /// parameters and values are leaves here. The walk does not enter an order-by item's Item
        /// or a LIKE's Item unless one of these methods is overridden.
        /// </summary>
        public virtual void Visit<TEntity>(HqlTable<TEntity> table)
        {
        }

        public virtual void Visit<TEntity>(HqlColumn<TEntity> column)
        {
        }

        public virtual void Visit(HqlFunction function)
        {
            // Arguments are visited in stored order, and a function with no arguments visits
            // nothing.
            function.Arguments.ForEach(Visit);
        }

        public virtual void Visit<TEntity>(HqlSetExpression<TEntity> set)
        {
        }

        public virtual void Visit(HqlOrderBy orderBy)
        {
        }

        public virtual void Visit(HqlExists exists)
        {
            if (exists == null)
            {
                throw new ArgumentNullException(nameof(exists));
            }

            Visit(exists.Subquery);
        }

        public virtual void Visit(HqlIn @in)
        {
            if (@in == null)
            {
                throw new ArgumentNullException(nameof(@in));
            }

            Visit(@in.Item);
            // The tested item is visited before the values in the list.
            @in.Values.ForEach(Visit);
        }

        public virtual void Visit(HqlLike like)
        {
        }

        public virtual void Visit(HqlBinaryOperator @operator)
        {
            if (@operator == null)
            {
                throw new ArgumentNullException(nameof(@operator));
            }

            Visit(@operator.Left);
            Visit(@operator.Right);
        }

        public virtual void Visit(HqlUnaryOperator @operator)
        {
            Visit(@operator.Item);
        }

        public virtual void Visit(HqlConstant constant)
        {
        }

        public virtual void Visit(HqlDirect direct)
        {
        }

        public virtual void Visit(HqlParameter parameter)
        {
        }

        public virtual void Visit(HqlValueAsParameter value)
        {
        }

        public virtual void Visit(HqlCase @case)
        {
            if (@case == null)
            {
                throw new ArgumentNullException(nameof(@case));
            }

            if (@case.Statement != null)
            {
                Visit(@case.Statement);
            }

            // Each when-then pair is visited in order, and then the default.
            foreach (var item in @case.Cases)
            {
                Visit(item);
            }

            Visit(@case.Default);
        }

        public virtual void Visit(HqlCaseItem caseItem)
        {
            if (caseItem == null)
            {
                throw new ArgumentNullException(nameof(caseItem));
            }

            Visit(caseItem.When);
            Visit(caseItem.Then);
        }

        public virtual void Visit(HqlAlias alias)
        {
            if (alias == null)
            {
                throw new ArgumentNullException(nameof(alias));
            }

            // An alias descends into the item it names.
            Visit(alias.Parent);
        }

        public virtual void Visit<TProperty, TParent>(
            HqlPropertyJoin<TProperty, TParent> join)
        {
            if (join == null)
            {
                throw new ArgumentNullException(nameof(join));
            }

            // Either the joined property or the With condition may be absent here.
            VisitIfNotNull(join.Property);
            VisitIfNotNull(join.With);
        }

        public virtual void Visit<TEntity>(HqlEntityJoin<TEntity> join)
        {
            if (join == null)
            {
                throw new ArgumentNullException(nameof(join));
            }

            Visit(join.Table);
            VisitIfNotNull(join.On);
        }

        public virtual void Visit<TProperty, TParent>(
            HqlProperty<TProperty, TParent> property)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            // A property visits its parent table, so a chain of properties is followed up through
            // each parent.
            Visit(property.Parent);
        }

        #endregion

        #region Helper Methods

        public virtual void Visit(IHqlItem item)
        {
            // This is the double dispatch: Accept calls back into the overload for the item's
            // concrete type, which is how a child typed only as IHqlItem reaches its specific
            // Visit method.
            item.Accept(this);
        }

        private void VisitIfNotNull<TItem>(TItem item)
            where TItem : IHqlItem
        {
            // Absent optional parts are skipped, while required parts are passed straight to
            // Visit.
            if (item != null)
            {
                Visit(item);
            }
        }

        #endregion
    }
}
