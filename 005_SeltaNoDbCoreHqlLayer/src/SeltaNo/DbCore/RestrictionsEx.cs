/*
 * Wraps NHibernate Restrictions so that criteria take lambda expressions instead of property
 * names. Each method turns its lambda into a property projection through AsProperty and passes it
 * to the matching Restrictions call.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using NHibernate.Criterion;
using SeltaNo.Shared;

namespace SeltaNo.DbCore
{
    public static class RestrictionsEx
    {
        public static SimpleExpression Eq(Expression<Func<object>> property, object value)
        {
            return Restrictions.Eq(property.AsProperty(), value);
        }

        public static AbstractCriterion EqProperty(Expression<Func<object>> firstProperty,
            Expression<Func<object>> secondProperty)
        {
            return Restrictions.EqProperty(firstProperty.AsProperty(), secondProperty.AsProperty());
        }

        public static AbstractCriterion IsNull(Expression<Func<object>> property)
        {
            return Restrictions.IsNull(property.AsProperty());
        }

        /// <summary>
        /// The generic parameter keeps the values strongly typed when they are passed to
        /// Restrictions.InG.
        /// </summary>
        public static AbstractCriterion InG<T>(Expression<Func<object>> property, IEnumerable<T> values)
        {
            return Restrictions.InG(property.AsProperty(), values);
        }

        /// <summary>
        /// Shared conversion used by every method above; Projections.Property resolves the lambda
        /// to a property projection.
        /// </summary>
        private static PropertyProjection AsProperty(this Expression<Func<object>> property)
        {
            return Projections.Property(property);
        }
    }
}
