namespace SeltaNo.DbCore.HqlLayer
{
	/// <summary>
	/// Query node that changes rows (insert, update or delete) and is run with ExecuteUpdate.
	/// </summary>
	public interface IHqlEntityUpdate : IHqlItem
	{
	}
}
