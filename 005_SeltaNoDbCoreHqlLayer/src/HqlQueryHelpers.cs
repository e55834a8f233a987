/*
 * Extension helpers for the HQL layer. One turns a property lambda into a dotted member path used
 * as a column key. The others map the operator, function and join-type enums to the keywords the
 * query builder writes, and each of them throws ArgumentOutOfRangeException for a value it does
 * not list.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace SeltaNo.DbCore.HqlLayer
{
  public static class HqlQueryHelpers
  {
    internal static string GetStringPath<TEntity, TProperty>(this Expression<Func<TEntity, TProperty>> property)
    {
      // Unwraps any chain of unary nodes until a member access is found, such as the Convert added
      // when a value-type property is returned as object; anything else gives null.
      MemberExpression GetMemberExpression(Expression source)
      {
        if (!(source is null))
        {
          if (source is UnaryExpression unaryOperator)
          {
            return GetMemberExpression(unaryOperator.Operand);
          }
          if (source is MemberExpression memberOperator)
          {
            return memberOperator;
          }
        }
        return null;
      }

      if (property == null)
      {
        throw new ArgumentNullException(nameof(property));
      }

      var member = GetMemberExpression(property.Body);
      // Bodies that are not member accesses, such as method calls or constants, are rejected.
      if (member == null)
      {
        throw new ArgumentException($"Can't extract property from expression {property}.");
      }

      string result = null;
      // Walks outward from the last member toward the parameter, prepending each name. For x =>
      // x.Customer.Address.City the result grows City, Address.City, Customer.Address.City, and
      // the loop stops at the parameter because it is not a member access.
      for (; member != null; member = member.Expression as MemberExpression)
      {
        result = member.Member.Name + (result != null ? "." + result : string.Empty);
      }

      return result;
    }

    /// <summary>
    /// Maps each operator to the exact text the builder writes around its operands; inequality is
    /// written as !=.
    /// </summary>
    internal static string AsString(this EHqlOperator @operator)
    {
      switch (@operator)
      {
        case EHqlOperator.Addition:
          return "+";
        case EHqlOperator.Subtraction:
          return "-";
        case EHqlOperator.Multiplication:
          return "*";
        case EHqlOperator.Division:
          return "/";
        case EHqlOperator.And:
          return "AND";
        case EHqlOperator.Or:
          return "OR";
        case EHqlOperator.Not:
          return "NOT";
        case EHqlOperator.Equal:
          return "=";
        case EHqlOperator.NotEqual:
          return "!=";
        case EHqlOperator.GreaterThan:
          return ">";
        case EHqlOperator.LessThan:
          return "<";
        case EHqlOperator.IsNull:
          return "IS NULL";
        case EHqlOperator.IsNotNull:
          return "IS NOT NULL";
        case EHqlOperator.GreaterOrEqual:
          return ">=";
        case EHqlOperator.LessOrEqual:
          return "<=";
        default:
          throw new ArgumentOutOfRangeException(nameof(@operator), @operator, "Unknown operator");
      }
    }

    /// <summary>
    /// Maps each function to the uppercase name the builder writes before the parenthesised
    /// arguments, so Average becomes AVG.
    /// </summary>
    internal static string HqlFunction(this EHqlFunction function)
    {
      switch (function)
      {
        case EHqlFunction.Average:
          return "AVG";
        case EHqlFunction.Count:
          return "COUNT";
        case EHqlFunction.Max:
          return "MAX";
        case EHqlFunction.Min:
          return "MIN";
        case EHqlFunction.Sum:
          return "SUM";
        case EHqlFunction.Abs:
          return "ABS";
        case EHqlFunction.Sqrt:
          return "SQRT";
        case EHqlFunction.Str:
          return "STR";
        case EHqlFunction.Lower:
          return "LOWER";
        case EHqlFunction.Upper:
          return "UPPER";
        case EHqlFunction.Length:
          return "LENGTH";
        case EHqlFunction.Trim:
          return "TRIM";
        case EHqlFunction.Substring:
          return "SUBSTRING";
        case EHqlFunction.Concat:
          return "CONCAT";
        case EHqlFunction.Coalesce:
          return "COALESCE";
        case EHqlFunction.NullIf:
          return "NULLIF";
        case EHqlFunction.Year:
          return "YEAR";
        case EHqlFunction.Month:
          return "MONTH";
        case EHqlFunction.Day:
          return "DAY";
        case EHqlFunction.Hour:
          return "HOUR";
        case EHqlFunction.Minute:
          return "MINUTE";
        case EHqlFunction.Second:
          return "SECOND";
        case EHqlFunction.CurrentDate:
          return "CURRENT_DATE";
        case EHqlFunction.CurrentTime:
          return "CURRENT_TIME";
        case EHqlFunction.CurrentTimestamp:
          return "CURRENT_TIMESTAMP";
        case EHqlFunction.Size:
          return "SIZE";
        case EHqlFunction.MinElement:
          return "MINELEMENT";
        case EHqlFunction.MaxElement:
          return "MAXELEMENT";
        case EHqlFunction.MinIndex:
          return "MININDEX";
        case EHqlFunction.MaxIndex:
          return "MAXINDEX";
        default:
          throw new ArgumentOutOfRangeException(nameof(function), function, null);
      }
    }

    /// <summary>
    /// Maps a join type to the keyword pair that opens a property join line, such as LEFT JOIN.
    /// </summary>
    internal static string AsString(this EHqlJoinType joinType)
    {
      switch (joinType)
      {
        case EHqlJoinType.Inner:
          return "INNER JOIN";
        case EHqlJoinType.Left:
          return "LEFT JOIN";
        case EHqlJoinType.Right:
          return "RIGHT JOIN";
        case EHqlJoinType.Full:
          return "FULL JOIN";
        default:
          throw new ArgumentOutOfRangeException(nameof(joinType), joinType, null);
      }
    }
  }
}
