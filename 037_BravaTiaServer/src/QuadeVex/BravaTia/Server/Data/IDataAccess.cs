/*
 * Declares the database access contract the server codes against: command methods that change data
 * or draw the next value of a named sequence, and data methods that return a table or a single
 * value, each offered as plain SQL text or with field and value arrays.
 */
using System.Data;
namespace QuadeVex.BravaTia.Server.Data
{
    public interface iDataAccess
    {
        #region "Command"
            int ExecuteSQL(string sqlTxt);
            int ExecuteSQL(string sqlTxt, string[] fields, string[] values);
            int InsertDB(string tableName, string[] fields, string[] values);
            int UpdateDB(string tableName, string[] fields, string[] values, string whereClause);
            long SelectSequence(string seqName);
        #endregion "Command"
        #region "Data"
            DataTable SelectDB(string query);
            DataTable SelectDB(string query, string[] fields, string[] values);
            object SelectScalar(string query);
            object SelectScalarParameters(string query, string[] fields, string[] values);
        #endregion "Data"
    }
}
