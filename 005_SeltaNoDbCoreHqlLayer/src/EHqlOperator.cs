/*
 * Operator kinds for query nodes; HqlUnaryOperator builds Not, IsNull and IsNotNull from the first
 * three.
 */
namespace SeltaNo.DbCore.HqlLayer
{
	public enum EHqlOperator
	{
		Not,

		IsNull,

		IsNotNull,

		Addition,

		Subtraction,

		Multiplication,

		Division,

		Equal,

		NotEqual,

		GreaterOrEqual,

		LessOrEqual,

		GreaterThan,

		LessThan,

		And,

		Or
	}
}
