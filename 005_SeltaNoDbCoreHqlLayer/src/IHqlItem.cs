/*
 * Base contract for query-tree nodes: a kind tag plus visitor dispatch.
 */
namespace SeltaNo.DbCore.HqlLayer
{
	public interface IHqlItem
	{
		EHqlNodeType NodeType { get; }

		void Accept(IHqlItemVisitor visitor);
	}
}
