/*
 * Join node that exposes the condition used to join its target.
 */
namespace SeltaNo.DbCore.HqlLayer
{
	public interface IHqlJoin : IHqlItem
	{
		IHqlItem Condition { get; }
	}
}
