/*
 * Checks the exact HQL text that HqlQueryBuilder.Build produces from trees built with the Hql
 * helpers, without any database. Each test builds table objects, columns and conditions, then
 * compares the output with the expected lines joined by Lines. Tabs, line breaks, alias numbers
 * and parameter numbers are therefore all part of what is checked. The cases cover a select with
 * joins and a subquery; update, delete and insert with bound values; CASE rendering; and how a
 * DateTime constant is written for each DatabaseType.
 */
using System;
using System.Collections.Generic;
using SeltaNo.DbCore;
using SeltaNo.DbCore.HqlLayer;
using Xunit;

namespace ServerDal.Tests
{
    public class Customer { public virtual int Id { get; set; } public virtual string Name { get; set; } public virtual IList<Order> Orders { get; set; } }
    public class Order { public virtual int Id { get; set; } public virtual int Total { get; set; } public virtual DateTime Created { get; set; } public virtual Customer Customer { get; set; } }

    public class HqlQueryBuilderTests
    {
        /// <summary>
        /// The builder ends every line, including the last, with a newline, so a trailing one is
        /// added to match.
        /// </summary>
        static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

        [Fact]
        public void Select_with_joins_where_in_like_exists_group_order_and_top()
        {
            var c = Hql.Table<Customer>();
            var orders = c.Property(x => x.Orders);
            var o = Hql.Table<Order>();
            var select = Hql.Select(c, new IHqlItem[] { c.Column(x => x.Name), Hql.Count(orders.Column(x => x.Id)) },
                joins: new IHqlJoin[] { orders.Join(fetch: false), Hql.Join(o, Hql.Equal(o.Column(x => x.Customer), c.Alias())) },
                where: Hql.And(Hql.In(c.Column(x => x.Id), 1, 2), Hql.Like(c.Column(x => x.Name), "O'B%"),
                    Hql.Exists(Hql.Select(o, where: Hql.GreaterThan(o.Column(x => x.Total), Hql.Constant(5))))),
                orderBy: new[] { Hql.OrderByDesc(c.Column(x => x.Name)) }, groupBy: new IHqlItem[] { c.Column(x => x.Name) }, top: 10);

            // Aliases are numbered per kind in the order tables appear: t_1 for Customer, t_2 for
            // Order and p_1 for the Orders property join. The join on o becomes a second FROM
            // entry with its condition moved into WHERE. The IN values 1 and 2 are bound as the
            // single parameter :v_1, and the LIKE pattern is inlined with its quote doubled. The
            // EXISTS subquery reuses t_2 because it is built on the same table object o.
            Assert.Equal(Lines("SELECT TOP 10", "\tt_1.Name,", "\tCOUNT(p_1.Id)", "FROM Customer t_1, Order t_2", "\tINNER JOIN t_1.Orders AS p_1",
                "WHERE t_2.Customer = t_1 AND t_1.Id IN (", "\t:v_1", ") AND t_1.Name LIKE 'O''B%' AND EXISTS (", "\tSELECT t_2", "\tFROM Order t_2",
                "\tWHERE t_2.Total > 5", "\t", ")", "", "GROUP BY t_1.Name", "ORDER BY t_1.Name DESC"), HqlQueryBuilder.Build(select));
        }

        [Fact]
        public void Update_delete_and_insert_bind_values_as_parameters()
        {
            var t = Hql.Table<Order>();
            // Parameters are numbered in the order they are written, not built: the SET value 7
            // becomes :v_1 and the WHERE value 5 becomes :v_2, although the condition was created
            // first.
            Assert.Equal(Lines("UPDATE Order t_1", "SET \tt_1.Total = :v_1", "WHERE t_1.Id = :v_2"),
                HqlQueryBuilder.Build(Hql.Update(t, Hql.Equal(t.Column(x => x.Id), 5)).Set(x => x.Total, 7)));
            Assert.Equal(Lines("DELETE Order t_1", "WHERE t_1.Total < :v_1 OR t_1.Total > :v_1"),
                HqlQueryBuilder.Build(Hql.Delete(t, ReusedValue(t))));
            var s = Hql.Table<Order>();
            // Insert lists its columns without an alias. The select's table s still gets t_1
            // because alias numbering starts afresh for each Build call.
            Assert.Equal("INSERT INTO Order (Total)" + Environment.NewLine + Lines("SELECT", "\tt_1.Total", "FROM Order t_1"),
                HqlQueryBuilder.Build(Hql.Insert(new HqlColumn<Order>[] { t.Column(x => x.Total) }, Hql.Select(s, new IHqlItem[] { s.Column(x => x.Total) }))));
        }

        // One value node used twice is bound once.
        static IHqlItem ReusedValue(HqlTable<Order> t)
        {
            var zero = Hql.Value(0);
            return Hql.Or(Hql.LessThan(t.Column(x => x.Total), zero), Hql.GreaterThan(t.Column(x => x.Total), zero));
        }

        [Fact]
        public void Case_with_two_branches_lists_them_without_commas()
        {
            var t = Hql.Table<Order>();
            // Hql.Case takes the default result, and each chained Case adds a WHEN in call order,
            // with the default written last as ELSE. A Total of 3 yields 1, 12 yields 2, and 7
            // falls through to 0.
            var size = Hql.Case(Hql.Constant(0)).Case(Hql.LessThan(t.Column(x => x.Total), Hql.Constant(5)), Hql.Constant(1))
                .Case(Hql.GreaterThan(t.Column(x => x.Total), Hql.Constant(9)), Hql.Constant(2));
            Assert.Equal(Lines("SELECT", "\tCASE", "\t\tWHEN t_1.Total < 5 THEN 1", "\t\tWHEN t_1.Total > 9 THEN 2", "\t\tELSE 0", "\tEND", "FROM Order t_1"),
                HqlQueryBuilder.Build(Hql.Select(t, new IHqlItem[] { size })));
        }

        /// <summary>
        /// MySql, Firebird and MSSQL expect the date and time separated by a space, to the second;
        /// Oracle, SQLite and Unknown expect the round-trip form with seven fraction digits.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MySql, "'2024-01-02 03:04:05'")]
        [InlineData(DatabaseType.Firebird, "'2024-01-02 03:04:05'")]
        [InlineData(DatabaseType.MSSQL, "'2024-01-02 03:04:05'")]
        [InlineData(DatabaseType.Oracle, "'2024-01-02T03:04:05.0000000'")]
        [InlineData(DatabaseType.SQLite, "'2024-01-02T03:04:05.0000000'")]
        [InlineData(DatabaseType.Unknown, "'2024-01-02T03:04:05.0000000'")]
        public void Date_literals_follow_the_database_type(DatabaseType type, string literal)
        {
            var t = Hql.Table<Order>();
            var where = Hql.GreaterThan(t.Column(x => x.Created), Hql.Constant(new DateTime(2024, 1, 2, 3, 4, 5)));
            // The context created for the database type is what selects the literal format inside
            // a built statement.
            Assert.Equal(Lines("DELETE Order t_1", "WHERE t_1.Created > " + literal), HqlQueryBuilder.Build(Hql.Delete(t, where), HqlQueryContext.Create(type)));
            // ConstantAsString gives the same quoted literal for a single constant, outside any
            // query.
            Assert.Equal(literal, HqlQueryBuilder.ConstantAsString(Hql.Constant(new DateTime(2024, 1, 2, 3, 4, 5)), type));
        }
    }
}
