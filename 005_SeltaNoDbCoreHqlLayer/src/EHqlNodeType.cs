/*
 * Names the kinds of query-tree node that each IHqlItem reports through NodeType, such as In,
 * UnaryOperator or Update.
 */
namespace SeltaNo.DbCore.HqlLayer
{
	public enum EHqlNodeType
	{
		Alias,

		BinaryOperator,

		Constant,

		Direct,

		Exists,

		Function,

		In,

		Like,

		OrderBy,

		Parameter,

		Select,

		Set,

		Table,

		UnaryOperator,

		ValueAsParameter,

		Column,

		Delete,

		Insert,

		Update,

		EntityJoin,

		PropertyJoin,

		Property,

		Case,

		CaseItem
	}
}
