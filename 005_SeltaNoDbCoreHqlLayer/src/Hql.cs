/*
 * Builds query trees through static helpers. Each helper wraps its arguments in one node type,
 * such as a constant, parameter, operator, function, join, select, update, insert or delete.
 * Callers nest the returned IHqlItem objects into larger expressions, and a visitor later walks
 * them through each node's Accept. Typed overloads that take a column and a raw value wrap the
 * value with Value, so it becomes an HqlValueAsParameter node. Constant and Direct store the input
 * in HqlConstant and HqlDirect nodes instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SeltaNo.DbCore.HqlLayer
{
    public static class Hql
    {
        /// <summary>
        /// Shared instances: these four properties return the same node objects that HqlConstant
        /// holds, so every query that uses them points at one object.
        /// </summary>
        public static HqlConstant Null { get; } = HqlConstant.Null;

        public static HqlConstant One { get; } = HqlConstant.One;

        public static HqlConstant Zero { get; } = HqlConstant.Zero;

        /// <summary>
        /// Asterix is an HqlDirect holding "*", not an HqlConstant; Count uses it when called with
        /// no expression.
        /// </summary>
        public static HqlDirect Asterix { get; } = HqlConstant.Asterix;

        /// <summary>
        /// Not is offered only for In, Like and Exists nodes; other predicates have no negation
        /// helper in this class.
        /// </summary>
        public static HqlUnaryOperator Not(this HqlIn item)
        {
            return HqlUnaryOperator.Not(item);
        }

        public static HqlUnaryOperator Not(this HqlLike item)
        {
            return HqlUnaryOperator.Not(item);
        }

        public static HqlUnaryOperator Not(this HqlExists item)
        {
            return HqlUnaryOperator.Not(item);
        }

        /// <summary>
        /// The extension form lets calls chain as a.And(b); the params overload below folds its
        /// items through this method.
        /// </summary>
        public static HqlBinaryOperator And(this IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.And(left, right);
        }

        /// <summary>
        /// Folds left. The null seed lets the first step use items[0] as the left side. For a, b, c
        /// the first step gives And(a, b) and the second gives And(And(a, b), c). A single item
        /// comes back unchanged, not wrapped, and an empty array throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static IHqlItem And(params IHqlItem[] items)
        {
            if (items.Length == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(items), "Minimal count of arguments is 2");
            }
            if (items.Length == 1)
            {
                return items[0];
            }

            IHqlItem first = items[0];

            return items.Skip(1).Aggregate((HqlBinaryOperator)null, (current, item) => (current ?? first).And(item));
        }

        public static HqlBinaryOperator Or(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.Or(left, right);
        }

        /// <summary>
        /// Here one item is rejected too, since fewer than two throws. For a, b, c the fold gives
        /// Or(Or(a, b), c). The inner Or call binds to the two-argument overload, because a
        /// normal-form match beats the params form, so it does not recurse into this method.
        /// </summary>
        public static HqlBinaryOperator Or(params IHqlItem[] items)
        {
            if (items.Length < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(items), "Minimal count of arguments is 2");
            }

            IHqlItem first = items[0];

            return items.Skip(1).Aggregate((HqlBinaryOperator)null, (current, item) => Or(current ?? first, item));
        }

        public static HqlBinaryOperator Equal(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.Equal(left, right);
        }

        /// <summary>
        /// The raw value is wrapped by Value into an HqlValueAsParameter node before comparing, and
        /// TProperty ties the value's type to the column's property type. The other typed
        /// comparison helpers below follow the same pattern.
        /// </summary>
        public static HqlBinaryOperator Equal<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column, TProperty value)
        {
            return Equal(column, Value(value));
        }

        public static HqlBinaryOperator NotEqual(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.NotEqual(left, right);
        }

        public static HqlBinaryOperator NotEqual<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column, TProperty value)
        {
            return NotEqual(column, Value(value));
        }

        public static HqlBinaryOperator LessThan(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.LessThan(left, right);
        }

        public static HqlBinaryOperator LessThan<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column, TProperty value)
        {
            return LessThan(column, Value(value));
        }

        public static HqlBinaryOperator LessOrEqual(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.LessOrEqual(left, right);
        }

        public static HqlBinaryOperator LessOrEqual<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column, TProperty value)
        {
            return LessOrEqual(column, Value(value));
        }

        public static HqlBinaryOperator GreaterThan(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.GreaterThan(left, right);
        }

        public static HqlBinaryOperator GreaterThan<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column, TProperty value)
        {
            return GreaterThan(column, Value(value));
        }

        public static HqlBinaryOperator GreaterOrEqual(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.GreaterOrEqual(left, right);
        }

        public static HqlBinaryOperator GreaterOrEqual<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column, TProperty value)
        {
            return GreaterOrEqual(column, Value(value));
        }

        /// <summary>
        /// The arithmetic helpers build plain binary nodes; nothing in them checks that the
        /// operands are numeric.
        /// </summary>
        public static HqlBinaryOperator Add(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.Add(left, right);
        }

        public static HqlBinaryOperator Substract(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.Substract(left, right);
        }

        public static HqlBinaryOperator Multiply(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.Multiply(left, right);
        }

        public static HqlBinaryOperator Divide(IHqlItem left, IHqlItem right)
        {
            return HqlBinaryOperator.Divide(left, right);
        }

        /// <summary>
        /// The pattern is passed as a string, not as an IHqlItem node.
        /// </summary>
        public static HqlLike Like(IHqlItem left, string template)
        {
            return new HqlLike(left, template);
        }

        /// <summary>
        /// Null tests use unary nodes; Equal with Hql.Null builds an ordinary binary comparison
        /// against the null constant instead.
        /// </summary>
        public static HqlUnaryOperator IsNull(IHqlItem item)
        {
            return HqlUnaryOperator.IsNull(item);
        }

        public static HqlUnaryOperator IsNotNull(IHqlItem item)
        {
            return HqlUnaryOperator.IsNotNull(item);
        }

        public static HqlIn In(IHqlItem item, params IHqlItem[] values)
        {
            return new HqlIn(item, values);
        }

        /// <summary>
        /// The whole values array goes into one Value call, so the resulting HqlIn gets a single
        /// HqlValueAsParameter element rather than one node per value.
        /// </summary>
        public static HqlIn In<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column, params TProperty[] values)
        {
            return In(column, Value(values));
        }

        public static HqlExists Exists(IHqlItem subquery)
        {
            return new HqlExists(subquery);
        }

        /// <summary>
        /// Constant, Direct, Parameter and Value differ only in which node type holds the input,
        /// and none of these methods checks the input itself.
        /// </summary>
        public static HqlConstant Constant(object value)
        {
            return new HqlConstant(value);
        }

        public static HqlDirect Direct(string value)
        {
            return new HqlDirect(value);
        }

        public static HqlParameter Parameter(string name)
        {
            return new HqlParameter(name);
        }

        public static HqlValueAsParameter Value(object value)
        {
            return new HqlValueAsParameter(value);
        }

        public static HqlTable<TEntity> Table<TEntity>()
        {
            return new HqlTable<TEntity>();
        }

        /// <summary>
        /// The extension form lets any node be aliased inline; HqlAlias throws for a null parent.
        /// </summary>
        public static HqlAlias Alias(this IHqlItem parent)
        {
            return new HqlAlias(parent);
        }

        /// <summary>
        /// The else branch becomes the CASE default and the statement/then pair becomes its only
        /// case. More cases can be chained with Case on the result.
        /// </summary>
        public static HqlCase If(IHqlItem statement, IHqlItem then, IHqlItem @else)
        {
            return new HqlCase(@else).Case(statement, then);
        }

        /// <summary>
        /// Starts with an empty case list. The statement is stored as given and may be null, and
        /// cases are added afterward through HqlCase.Case.
        /// </summary>
        public static HqlCase Case(IHqlItem @default, IHqlItem statement = null)
        {
            return new HqlCase(@default, statement: statement);
        }

        /// <summary>
        /// Each helper wraps one expression into an HqlOrderBy entry, the element type of Select's
        /// orderBy list.
        /// </summary>
        public static HqlOrderBy OrderByAsc(IHqlItem expression)
        {
            return HqlOrderBy.Asc(expression);
        }

        public static HqlOrderBy OrderByDesc(IHqlItem expression)
        {
            return HqlOrderBy.Desc(expression);
        }

        /// <summary>
        /// Both the table and the property expression are required. The expression must return
        /// IEnumerable&lt;TProperty&gt;, which ties TProperty to the collection's element type.
        /// </summary>
        public static HqlProperty<TProperty, TParent> Property<TProperty, TParent>(
            this IHqlTable<TParent> table,
            Expression<Func<TParent, IEnumerable<TProperty>>> property)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            return new HqlProperty<TProperty, TParent>(table, property);
        }

        /// <summary>
        /// This overload takes no condition and fetches by default.
        /// </summary>
        public static HqlPropertyJoin<TProperty, TParent> Join<TProperty, TParent>(
            this HqlProperty<TProperty, TParent> property,
            bool fetch = true,
            EHqlJoinType joinType = EHqlJoinType.Inner)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            return new HqlPropertyJoin<TProperty, TParent>(property, joinType, with: null, fetch: fetch);
        }

        /// <summary>
        /// Giving a with-condition always sets fetch to false, so a conditioned property join is
        /// never built as a fetch join.
        /// </summary>
        public static HqlPropertyJoin<TProperty, TParent> Join<TProperty, TParent>(
            this HqlProperty<TProperty, TParent> property,
            IHqlItem with,
            EHqlJoinType joinType = EHqlJoinType.Inner)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            return new HqlPropertyJoin<TProperty, TParent>(property, joinType, with: with, fetch: false);
        }

        /// <summary>
        /// The condition is optional; a null one is stored as the join's On.
        /// </summary>
        public static HqlEntityJoin<TEntity> Join<TEntity>(HqlTable<TEntity> table, IHqlItem condition = null)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            return new HqlEntityJoin<TEntity>(table, condition);
        }

        public static HqlFunction Avg(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Average, expression);
        }

        public static HqlFunction Sum(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Sum, expression);
        }

        /// <summary>
        /// With no argument the function is built over the shared "*" node, so Count() becomes
        /// Count over "*".
        /// </summary>
        public static HqlFunction Count(IHqlItem expression = null)
        {
            return HqlFunction.Create(EHqlFunction.Count, expression ?? Asterix);
        }

        public static HqlFunction Min(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Min, expression);
        }

        public static HqlFunction Max(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Max, expression);
        }

        public static HqlFunction Abs(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Abs, expression);
        }

        public static HqlFunction Sqrt(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Sqrt, expression);
        }

        public static HqlFunction Str(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Str, expression);
        }

        public static HqlFunction Lower(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Lower, expression);
        }

        public static HqlFunction Upper(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Upper, expression);
        }

        public static HqlFunction Length(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Length, expression);
        }

        public static HqlFunction Trim(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Trim, expression);
        }

        /// <summary>
        /// The integer bounds are wrapped as constants, not parameters; the overload below takes
        /// arbitrary expressions for them.
        /// </summary>
        public static HqlFunction Substring(IHqlItem expression, int from, int length)
        {
            return HqlFunction.Create(EHqlFunction.Substring, expression, Constant(from), Constant(length));
        }

        public static HqlFunction Substring(IHqlItem expression, IHqlItem from, IHqlItem length)
        {
            return HqlFunction.Create(EHqlFunction.Substring, expression, from, length);
        }

        /// <summary>
        /// The items go straight to the function node; these methods do not reject an empty or
        /// single-item array.
        /// </summary>
        public static HqlFunction Concat(params IHqlItem[] items)
        {
            return HqlFunction.Create(EHqlFunction.Concat, items);
        }

        public static HqlFunction Coalesce(params IHqlItem[] items)
        {
            return HqlFunction.Create(EHqlFunction.Coalesce, items);
        }

        public static HqlFunction NullIf(IHqlItem first, IHqlItem second)
        {
            return HqlFunction.Create(EHqlFunction.NullIf, first, second);
        }

        public static HqlFunction Year(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Year, expression);
        }

        public static HqlFunction Month(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Month, expression);
        }

        public static HqlFunction Day(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Day, expression);
        }

        public static HqlFunction Hour(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Hour, expression);
        }

        public static HqlFunction Minute(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Minute, expression);
        }

        public static HqlFunction Second(IHqlItem expression)
        {
            return HqlFunction.Create(EHqlFunction.Second, expression);
        }

        /// <summary>
        /// The current date and time functions take no operands.
        /// </summary>
        public static HqlFunction CurrentDate()
        {
            return HqlFunction.Create(EHqlFunction.CurrentDate);
        }

        public static HqlFunction CurrentTime()
        {
            return HqlFunction.Create(EHqlFunction.CurrentTime);
        }

        public static HqlFunction CurrentTimestamp()
        {
            return HqlFunction.Create(EHqlFunction.CurrentTimestamp);
        }

        /// <summary>
        /// The IEnumerable constraint limits these collection functions to columns whose property
        /// type is a collection.
        /// </summary>
        public static HqlFunction Size<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column)
            where TProperty : System.Collections.IEnumerable
        {
            return HqlFunction.Create(EHqlFunction.Size, column);
        }

        public static HqlFunction MinElement<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column)
            where TProperty : System.Collections.IEnumerable
        {
            return HqlFunction.Create(EHqlFunction.MinElement, column);
        }

        public static HqlFunction MaxElement<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column)
            where TProperty : System.Collections.IEnumerable
        {
            return HqlFunction.Create(EHqlFunction.MaxElement, column);
        }

        public static HqlFunction MinIndex<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column)
            where TProperty : System.Collections.IEnumerable
        {
            return HqlFunction.Create(EHqlFunction.MinIndex, column);
        }

        public static HqlFunction MaxIndex<TEntity, TProperty>(HqlColumn<TEntity, TProperty> column)
            where TProperty : System.Collections.IEnumerable
        {
            return HqlFunction.Create(EHqlFunction.MaxIndex, column);
        }

        /// <summary>
        /// Only from is required. The constructor takes groupBy before orderBy, unlike this
        /// method's parameter order. Top is assigned after construction through the object
        /// initializer, so a null top is stored as null.
        /// </summary>
        public static HqlSelect Select(
            IHqlItem from,
            IEnumerable<IHqlItem> columns = null,
            IEnumerable<IHqlJoin> joins = null,
            IHqlItem where = null,
            IEnumerable<HqlOrderBy> orderBy = null,
            IEnumerable<IHqlItem> groupBy = null,
            IHqlItem having = null,
            bool distinct = false,
            int? top = null)
        {
            if (from == null)
            {
                throw new ArgumentNullException(nameof(from));
            }

            return new HqlSelect(from, columns, joins, where, groupBy, orderBy, having, distinct)
            {
                Top = top
            };
        }

        /// <summary>
        /// Update, Insert and Delete pass their arguments straight through; of their constructors,
        /// the shown one for Delete throws for a null table.
        /// </summary>
        public static HqlUpdate<TEntity> Update<TEntity>(HqlTable<TEntity> table, IHqlItem where = null)
        {
            return new HqlUpdate<TEntity>(table, @where: where);
        }

        public static HqlInsert<TEntity> Insert<TEntity>(IEnumerable<HqlColumn<TEntity>> columns, HqlSelect from)
        {
            return new HqlInsert<TEntity>(columns, from);
        }

        public static HqlDelete<TEntity> Delete<TEntity>(HqlTable<TEntity> table, IHqlItem where = null)
        {
            return new HqlDelete<TEntity>(table, where);
        }
    }
}
