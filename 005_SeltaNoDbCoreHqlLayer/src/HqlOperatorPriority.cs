/*
 * Ranks HQL operators into precedence groups and compares two operators by their group. Each
 * EHqlOperator maps to an OperatorKind, and Compare orders operators by the declaration order of
 * that enum.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using SeltaNo.Shared;

    #endregion

    internal static class HqlOperatorPriority
    {
        /// <summary>
        /// The declaration order is the ranking. A kind listed earlier has a lower value, so
        /// Compare returns a negative result when such a kind is its first argument.
        /// </summary>
        private enum OperatorKind
        {
            Nullability,
            Multiplicative,
            AdditiveAndBitwiseExceptNot,
            EqualityAndRelational,
            Not,
            And,
            LogicalExceptAnd
        }

        #region Static Fields

        /// <summary>
        /// Operators in the same group compare equal, for example Addition and Subtraction, or
        /// Equal and LessOrEqual.
        /// </summary>
        private static readonly ReadOnlyDictionary<EHqlOperator, OperatorKind> Priorities =
            new Dictionary<EHqlOperator, OperatorKind>
            {
                { EHqlOperator.Not, OperatorKind.Not },
                { EHqlOperator.IsNull, OperatorKind.Nullability },
                { EHqlOperator.IsNotNull, OperatorKind.Nullability },
                { EHqlOperator.Addition, OperatorKind.AdditiveAndBitwiseExceptNot },
                { EHqlOperator.Subtraction, OperatorKind.AdditiveAndBitwiseExceptNot },
                { EHqlOperator.Multiplication, OperatorKind.Multiplicative },
                { EHqlOperator.Division, OperatorKind.Multiplicative },
                { EHqlOperator.Equal, OperatorKind.EqualityAndRelational },
                { EHqlOperator.NotEqual, OperatorKind.EqualityAndRelational },
                { EHqlOperator.GreaterThan, OperatorKind.EqualityAndRelational },
                { EHqlOperator.LessThan, OperatorKind.EqualityAndRelational },
                { EHqlOperator.GreaterOrEqual, OperatorKind.EqualityAndRelational },
                { EHqlOperator.LessOrEqual, OperatorKind.EqualityAndRelational },
                { EHqlOperator.And, OperatorKind.And },
                { EHqlOperator.Or, OperatorKind.LogicalExceptAnd }
            }.AsReadOnly();

        #endregion

        #region Static Methods

        public static Int32 Compare(EHqlOperator x, EHqlOperator y)
        {
            // For example, Compare(Multiplication, Addition) compares Multiplicative with
            // AdditiveAndBitwiseExceptNot and gives a negative number. Compare(Or, And) gives a
            // positive one, and Compare(IsNull, IsNotNull) gives zero. An operator missing from
            // the table makes the indexer throw KeyNotFoundException.
            return Priorities[x].CompareTo(Priorities[y]);
        }

        #endregion
    }
}
