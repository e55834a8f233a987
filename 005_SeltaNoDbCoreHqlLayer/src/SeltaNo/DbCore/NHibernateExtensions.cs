/*
 * Builds NHibernate projections for arithmetic. Each helper wraps its arguments in a
 * variable-argument SQL function that joins them with an operator inside parentheses. Every helper
 * takes the result IType and any number of argument projections.
 */
using System.Linq.Expressions;
using NHibernate.Criterion;
using NHibernate.Type;
using SeltaNo.Shared;
using NHibernate.Dialect.Function;
using IProjection = NHibernate.Criterion.IProjection;

namespace SeltaNo.DbCore
{
    public static class NHibernateExtensions
    {
        /// <summary>
        /// Shared function definitions: each renders the begin text, then the arguments joined by
        /// the separator, then the end text, so a, b, c becomes (a * b * c).
        /// </summary>
        private static VarArgsSQLFunction MultipleFunction { get; } = new VarArgsSQLFunction("(", " * ", ")");

        private static VarArgsSQLFunction SubstractFunction { get; } = new VarArgsSQLFunction("(", " - ", ")");

        private static VarArgsSQLFunction DivideFunction { get; } = new VarArgsSQLFunction("(", " / ", ")");

        private static VarArgsSQLFunction AddFunction { get; } = new VarArgsSQLFunction("(", " + ", ")");

        /// <summary>
        /// The type argument sets the projection's result type.
        /// </summary>
        public static IProjection Multiple(IType type, params IProjection[] arguments)
        {
            return Projections.SqlFunction(MultipleFunction, type, arguments);
        }

        public static IProjection Divide(IType type, params IProjection[] arguments)
        {
            return Projections.SqlFunction(DivideFunction, type, arguments);
        }

        public static IProjection Add(IType type, params IProjection[] arguments)
        {
            return Projections.SqlFunction(AddFunction, type, arguments);
        }

        public static IProjection Substract(IType type, params IProjection[] arguments)
        {
            return Projections.SqlFunction(SubstractFunction, type, arguments);
        }
    }
}
