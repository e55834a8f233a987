/*
 * Database kinds; SqlServer shares the value of MSSQL, so the two compare equal.
 */
namespace SeltaNo.DbCore
{
	public enum DatabaseType
	{
		MSSQL,
		MySql,
		Oracle,
		Firebird,
		SQLite,
		Unknown,
		SqlServer = MSSQL
	}
}
