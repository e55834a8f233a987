/*
 * Dispatch target for the query tree: each node's Accept calls the Visit overload matching its own
 * type, so an implementation handles every node kind without type checks.
 */
namespace SeltaNo.DbCore.HqlLayer
{
	public interface IHqlItemVisitor
	{
		void Visit(HqlSelect select);

		/// <summary>
		/// Entity-bound nodes are generic, so these overloads keep TEntity and work with typed
		/// statements, tables and columns.
		/// </summary>
		void Visit<TEntity>(HqlInsert<TEntity> insert);

		void Visit<TEntity>(HqlUpdate<TEntity> update);

		void Visit<TEntity>(HqlDelete<TEntity> delete);

		void Visit<TEntity>(HqlTable<TEntity> table);

		void Visit<TEntity>(HqlColumn<TEntity> column);

		void Visit(HqlFunction function);

		void Visit<TEntity>(HqlSetExpression<TEntity> set);

		void Visit(HqlOrderBy orderBy);

		void Visit(HqlExists exists);

		void Visit(HqlIn @in);

		void Visit(HqlLike like);

		void Visit(HqlBinaryOperator @operator);

		void Visit(HqlUnaryOperator @operator);

		void Visit(HqlConstant constant);

		void Visit(HqlDirect direct);

		void Visit(HqlParameter parameter);

		void Visit(HqlValueAsParameter value);

		void Visit(HqlCase @case);

		void Visit(HqlCaseItem @case);

		void Visit(HqlAlias value);

		/// <summary>
		/// Property joins and properties carry two type arguments, the property type and its
		/// parent.
		/// </summary>
		void Visit<TProperty, TParent>(HqlPropertyJoin<TProperty, TParent> join);

		void Visit<TEntity>(HqlEntityJoin<TEntity> join);

		void Visit<TProperty, TParent>(HqlProperty<TProperty, TParent> property);
	}
}
