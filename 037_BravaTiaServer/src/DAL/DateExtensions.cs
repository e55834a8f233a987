using System;
using System.Linq.Expressions;

namespace BravaTia.Server.DAL
{
    public static class DateExtensions
    {
        public static DateTime MinOf(this DateTime first, DateTime second)
        {
            return first < second ? first : second;
        }
    }

    public static class DateTimeExtension
    {
        /// <summary>
        /// The date range every supported database stores (SQL Server datetime starts at 1753).
        /// </summary>
        public static readonly DateTime MinSupportedDateTime = new DateTime(1753, 1, 1);
        public static readonly DateTime MaxSupportedDateTime = new DateTime(9999, 12, 31);

        /// <summary>
        /// Midnight of the first day of the week that holds the date.
        /// </summary>
        public static DateTime StartOfWeek(this DateTime date, DayOfWeek firstDayOfWeek)
        {
            int diff = (7 + (date.DayOfWeek - firstDayOfWeek)) % 7;
            return date.Date.AddDays(-diff);
        }
    }

    public static class ExpressionExtensions
    {
        /// <summary>
        /// One predicate (over the first predicate's parameter) that holds when any of the given ones holds.
        /// </summary>
        public static Expression<Func<T, bool>> BuildORLambda<T>(params Expression<Func<T, bool>>[] predicates)
        {
            var parameter = predicates[0].Parameters[0];
            Expression body = predicates[0].Body;
            for (int i = 1; i < predicates.Length; i++)
            {
                var part = new ParameterSwap(predicates[i].Parameters[0], parameter).Visit(predicates[i].Body);
                body = Expression.OrElse(body, part);
            }
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        private sealed class ParameterSwap : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterSwap(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node) => node == _from ? _to : node;
        }
    }
}
