namespace SeltaNo.DbCore.HqlLayer
{
	/// <summary>
	/// Join kinds; Full is only available on some engines.
	/// </summary>
	public enum EHqlJoinType
	{
		///<summary>
		///INNER JOIN
		///</summary>
		Inner,

		///<summary>
		///LEFT JOIN
		///</summary>
		Left,

		///<summary>
		///RIGHT JOIN
		///</summary>
		Right,

		///<summary>
		///FULL JOIN.
		///Support with Interbase and Firebird
		///</summary>
		Full
	}
}
