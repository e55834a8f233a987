/*
 * Table node for one entity: its name, plus typed columns resolved from property expressions.
 */
using System;
using System.Linq.Expressions;

namespace SeltaNo.DbCore.HqlLayer
{
	public interface IHqlTable<TEntity> : IHqlItem
	{
		string Name { get; }

		HqlColumn<TEntity, TProperty> Column<TProperty>(Expression<Func<TEntity, TProperty>> property);
	}
}
