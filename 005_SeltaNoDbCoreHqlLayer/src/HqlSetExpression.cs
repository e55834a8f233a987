/*
 * Pairs a column with the item assigned to it, which the builder writes as column = value in an
 * update's SET list; both parts are required.
 */
using System;

namespace SeltaNo.DbCore.HqlLayer
{
  public sealed class HqlSetExpression<TEntity> : IHqlItem
  {
    internal HqlSetExpression(HqlColumn<TEntity> column, IHqlItem value)
    {
      if (column == null)
      {
        throw new ArgumentNullException(nameof(column));
      }

      if (value == null)
      {
        throw new ArgumentNullException(nameof(value));
      }

      Column = column;
      Value = value;
    }

    public HqlColumn<TEntity> Column { get; }
    public IHqlItem Value { get; }

    /// <summary>
    /// Public route to the internal constructor, accepting a column typed with its property type.
    /// </summary>
    public static HqlSetExpression<TEntity> Create<TProperty>(HqlColumn<TEntity, TProperty> column, IHqlItem value)
    {
      return new HqlSetExpression<TEntity>(column, value);
    }

    EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Set;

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
