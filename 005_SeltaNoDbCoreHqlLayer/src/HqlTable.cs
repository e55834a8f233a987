/*
 * Represents the table for one entity type, named after that type, and hands out column items for
 * property lambdas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using SeltaNo.Shared;

namespace SeltaNo.DbCore.HqlLayer
{
  [DebuggerDisplay("{Name}")]
  public sealed class HqlTable<TEntity> : IHqlTable<TEntity>
  {
    /// <summary>
    /// Columns are keyed by the dotted property path from GetStringPath, so lambdas naming the same
    /// members with different parameter names share one entry.
    /// </summary>
    private IDictionary<string, HqlColumn<TEntity>> Columns { get; } = new Dictionary<string, HqlColumn<TEntity>>();

    /// <summary>
    /// The short type name, without namespace, is what the builder writes as the table name.
    /// </summary>
    public string Name => typeof(TEntity).Name;

    public HqlColumn<TEntity, TProperty> Column<TProperty>(Expression<Func<TEntity, TProperty>> property)
    {
      if (property == null)
      {
        throw new ArgumentNullException(nameof(property));
      }

      var propertyPath = property.GetStringPath();
      return (HqlColumn<TEntity, TProperty>) Columns.GetOrAdd(propertyPath,
        key => new HqlColumn<TEntity, TProperty>(property, this));
    }

    EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Table;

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
