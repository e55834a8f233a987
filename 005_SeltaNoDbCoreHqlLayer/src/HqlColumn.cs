/*
 * Models a column as a property path on a table. The untyped base stores the path string and the
 * table. The typed subclass derives that path from a property lambda and keeps the lambda as well.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;

namespace SeltaNo.DbCore.HqlLayer
{
    [DebuggerDisplay("{Table.Name}.{Name}")]
    public abstract class HqlColumn<TEntity>: IHqlItem
    {
        internal HqlColumn(string property, IHqlTable<TEntity> table)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            Name = property;
            Table = table;
        }

        public string Name { get; }

        public IHqlTable<TEntity> Table { get; }

        EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Column;

        void IHqlItem.Accept(IHqlItemVisitor visitor)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException(nameof(visitor));
            }
            visitor.Visit(this);
        }
    }

    public class HqlColumn<TEntity, TProperty> : HqlColumn<TEntity>
    {
        internal HqlColumn(Expression<Func<TEntity, TProperty>> property, IHqlTable<TEntity> table)
            : base(property == null ? null : HqlQueryHelpers.GetStringPath(property), table)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            Property = property;
        }

        public Expression<Func<TEntity, TProperty>> Property { get; }
    }
}
