/*
 * Sort directions, ascending or descending, used by ordering nodes in built queries.
 */
namespace SeltaNo.DbCore.HqlLayer
{
	public enum EHqlOrderBy
	{
		Asc,

		Desc
	}
}
