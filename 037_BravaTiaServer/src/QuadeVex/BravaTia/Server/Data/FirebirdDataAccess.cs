/*
 * Wraps one Firebird connection to a local database file and runs SQL through it for the rest of
 * the server. The constructor builds a connection string from the file path and creates the
 * connection without opening it. Every query method then opens that shared connection, runs one
 * command and closes it again. Insert and update statements are built from table and column names,
 * with values bound as parameters, while the other methods take SQL written by the caller.
 * Failures are logged rather than thrown: the row-count and sequence methods return -1, and the
 * select methods return null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using System.Data;
using log4net;
using System.IO;

namespace QuadeVex.BravaTia.Server.Data
{
    public class FirebirdDataAccess : iDataAccess
    {
        /// <summary>
        /// Set once by ConnectDB and shared by every query method. It stays null when the database
        /// file is missing, so later calls throw inside their own try blocks and return their
        /// failure value.
        /// </summary>
        private FbConnection _connection;
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(FirebirdDataAccess));

        /// <summary>
        /// File.Exists is also false for a null or empty path, so those inputs end in the logged
        /// error branch and the instance gets no connection.
        /// </summary>
        public FirebirdDataAccess(String dbLocation)
        {
            if (File.Exists(dbLocation))
            {
                String conStr = BuildConnectString(dbLocation);
                ConnectDB(conStr);
            }
            else
                _logger.Error("DB File: " + dbLocation + " does not exist. Can not connect database");
        }

        /// <summary>
        /// Closes and disposes the connection when the object is collected, because the query
        /// methods only close it and never dispose it.
        /// </summary>
        ~FirebirdDataAccess()
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
            }
        }

        /// <summary>
        /// Exceute delete, update and insert query and return number of lines affected by the query
        /// </summary>
        /// <param name="sqlTxt">query to execute</param>
        /// <returns>Returns number of rows affected</returns>
        public int ExecuteSQL(String sqlTxt)
        {
            // -1 is the failure value. It is returned unchanged when the connection does not reach
            // the Open state or any exception is caught, so callers can tell it apart from a real
            // count of 0 rows.
            int numOfRowsAffected = -1;

            try
            {
                FbCommand command = new FbCommand();
                command.Connection = _connection;
                command.CommandText = sqlTxt;

                // The connection is opened for this one command and closed right after
                // ExecuteNonQuery, so between calls it sits closed.
                _connection.Open();
                if (command.Connection.State == ConnectionState.Open)
                {
                    numOfRowsAffected = command.ExecuteNonQuery();
                    _connection.Close();
                }
                else
                    _logger.Error("Command " + sqlTxt + " can not execute because db connection is not open. Connection state is: " + command.Connection.State.ToString());
            }
            catch (Exception ex)
            {
                // The handler closes the connection only if the failure came after Open succeeded.
                // The null check keeps the handler from throwing when no connection was ever
                // created.
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error executing SQL: ");
                    errorSb.Append(sqlTxt);
                    _logger.Error(errorSb.ToString(), ex);
                }
            }

            return numOfRowsAffected;
        }

        /// <summary>
        /// Works like ExecuteSQL(String) but binds values[i] to a parameter named fields[i] exactly
        /// as given, so the names must match the placeholders in sqlTxt, including any @ prefix.
        /// The array lengths are not compared first: if values is shorter than fields, the indexing
        /// throws and the call returns -1, and any extra values are ignored.
        /// </summary>
        public int ExecuteSQL(String sqlTxt, String[] fields, String[] values)
        {
            int numOfRowsAffected = -1;

            try
            {
                FbCommand command = new FbCommand();
                command.Connection = _connection;
                command.CommandText = sqlTxt;
                for(int i=0; i < fields.Length; i++)
                {
                    command.Parameters.Add(fields[i], values[i]);
                }

                _connection.Open();
                if (command.Connection.State == ConnectionState.Open)
                {
                    numOfRowsAffected = command.ExecuteNonQuery();
                    _connection.Close();
                }
                else
                    _logger.Error("Command " + sqlTxt + " can not execute because db connection is not open. Connection state is: " + command.Connection.State.ToString());
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error executing SQL: ");
                    errorSb.Append(sqlTxt);
                    _logger.Error(errorSb.ToString(), ex);
                }
            }

            return numOfRowsAffected;
        }

        public int InsertDB(String tableName, String[] fields, String[] values)
        {
            int numOfRowsAffected = -1;

            try
            {
                if (fields.Length == values.Length)
                {
                    FbCommand command = new FbCommand();
                    command.Connection = _connection;
                    StringBuilder commandString = new StringBuilder("INSERT INTO ");
                    commandString.Append(tableName);
                    commandString.Append("(");
                    // The first join separates columns with "," and the second with ", @". The
                    // literal just before the second join supplies the leading @, so every field
                    // name gets exactly one @.
                    commandString.Append(String.Join(",", fields));
                    commandString.Append(") VALUES (@");
                    commandString.Append(String.Join(", @", fields));
                    commandString.Append(")");
                    String commandTemp = commandString.ToString();

                    command.CommandText = commandTemp;
                    for (int i = 0; i < fields.Length; i++)
                    {
                        // The "@" prefix here must match the placeholders built above, or the
                        // command will not find its parameters.
                        command.Parameters.Add("@" + fields[i], values[i]);
                    }

                    _connection.Open();
                    if (command.Connection.State == ConnectionState.Open)
                    {
                        numOfRowsAffected = command.ExecuteNonQuery();
                        _connection.Close();
                    }
                    else
                        _logger.Error("Insert command can not execute because db connection is not open. Connection state is: " + command.Connection.State.ToString());
                }
                else
                    _logger.Error("Can not insert to db. Number of fields is not equal to number of values");
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error inserting to table: ");
                    errorSb.Append(tableName);
                    errorSb.Append(". Fields: ");
                    errorSb.Append(String.Join(", ", fields));
                    errorSb.Append(". Values: ");
                    errorSb.Append(String.Join(", ", values));
                    _logger.Error(errorSb.ToString(), ex);
                }
            }

            return numOfRowsAffected;
        }

        public int UpdateDB(String tableName, String[] fields, String[] values, String whereClause)
        {
            int numOfRowsAffected = -1;

            try
            {
                if (fields.Length == values.Length)
                {
                    FbCommand command = new FbCommand();
                    command.Connection = _connection;
                    StringBuilder commandString = new StringBuilder("UPDATE ");
                    commandString.Append(tableName);
                    commandString.Append(" SET ");
                    int i;
                    for (i = 0; i < (fields.Length); i++)
                    {
                        commandString.Append(fields[i]);
                        commandString.Append((" = @"));
                        commandString.Append(fields[i]);
                        commandString.Append(",");
                    }
                    // Every pair ends with a comma, so when there is at least one field the last
                    // character is that trailing comma, and removing it leaves the list well
                    // formed.
                    commandString.Remove(commandString.Length-1, 1);            //remove the last char (,)
                    // A null whereClause throws here; the exception is caught and the method
                    // returns -1.
                    if (whereClause.Trim() != "")
                    {
                        commandString.Append(" ");
                        commandString.Append(whereClause);
                    }
                    String commandTemp = commandString.ToString();

                    command.CommandText = commandTemp;
                    for (i = 0; i < (fields.Length); i++)
                    {
                        command.Parameters.Add("@" + fields[i], values[i]);
                    }

                    _connection.Open();
                    if (command.Connection.State == ConnectionState.Open)
                    {
                        numOfRowsAffected = command.ExecuteNonQuery();
                        _connection.Close();
                    }
                    else
                        _logger.Error("Update command can not execute because db connection is not open. Connection state is: " + command.Connection.State.ToString());
                }
                else
                    _logger.Error("Can not update db. Number of fields is not equale to number of values");
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error updating table: ");
                    errorSb.Append(tableName);
                    errorSb.Append(". Fields: ");
                    errorSb.Append(String.Join(", ", fields));
                    errorSb.Append(". Values: ");
                    errorSb.Append(String.Join(", ", values));
                    _logger.Error(errorSb.ToString(), ex);
                }
            }

            return numOfRowsAffected;
        }

        /// <summary>
        /// Advances the named sequence and returns its new value, or -1 on any failure.
        /// RDB$DATABASE is Firebird's one-row system table, so the SELECT yields exactly one value.
        /// </summary>
        public long SelectSequence(String seqName)
        {
            long nextValue = -1;

            try
            {
                String query = "SELECT NEXT VALUE FOR " + seqName + " FROM RDB$DATABASE";
                FbCommand command = new FbCommand();
                command.Connection = _connection;
                command.CommandText = query;

                _connection.Open();
                if (command.Connection.State == ConnectionState.Open)
                {
                    // ExecuteScalar returns a boxed object, and the direct (long) cast unboxes
                    // only an Int64. Any other boxed type throws InvalidCastException, and the
                    // method then returns -1.
                    nextValue = (long)command.ExecuteScalar();
                    _connection.Close();
                }
                else
                    _logger.Error("Can not select from sequence " + seqName + " because db connection is not open. Connection state is: " + command.Connection.State.ToString());
                
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                _logger.Error("Can not select from sequence: " + seqName, ex);
                // Close can still throw after the value has been read, so the value is reset to
                // make sure every failure returns -1.
                nextValue = -1;
            }

            return nextValue;
        }

        /// <summary>
        /// Returns all rows in a new DataTable. Null means failure, while a query with no rows
        /// gives an empty table, so callers must check for null before reading rows.
        /// </summary>
        public DataTable SelectDB(String query)
        {
            DataTable resultTable = null;
            try
            {
                // The adapter only holds the query and the connection. The connection is opened
                // explicitly before Fill and closed after it.
                FbDataAdapter adapter = new FbDataAdapter(query, _connection);
                resultTable = new DataTable();
                _connection.Open();
                adapter.Fill(resultTable);
                _connection.Close();
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error executing select command: ");
                    errorSb.Append(query);
                    _logger.Error(errorSb.ToString(), ex);
                }
                // The table created before the failure may be partly filled, so it is dropped and
                // null is returned.
                resultTable = null;
            }
            return resultTable;
        }

        /// <summary>
        /// Parameterized form of SelectDB: each fields[i] name is bound to values[i] as given, so
        /// the names must match the placeholders in query. The lengths are not compared, and a
        /// values array shorter than fields throws, so the method returns null.
        /// </summary>
        public DataTable SelectDB(String query, String[] fields, String[] values)
        {
            DataTable resultTable = null;
            try
            {
                FbCommand command = new FbCommand(query, _connection);
                int i;
                for(i = 0; i < fields.Length; i++)
                {
                    command.Parameters.Add(fields[i], values[i]);
                }
                FbDataAdapter adapter = new FbDataAdapter(command);
                resultTable = new DataTable();
                _connection.Open();
                adapter.Fill(resultTable);
                _connection.Close();
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error executing select command: ");
                    errorSb.Append(query);
                    _logger.Error(errorSb.ToString(), ex);
                }
                resultTable = null;
            }
            return resultTable;
        }

        /// <summary>
        /// Returns the first column of the first row. The result is null when the query returns no
        /// rows and DBNull.Value when that column holds a database null. Failures also return null,
        /// so null alone cannot tell an empty result from an error.
        /// </summary>
        public Object SelectScalar(String query)
        {
            Object first = null;
            try
            {
                FbCommand command = new FbCommand();
                command.Connection = _connection;
                command.CommandText = query;

                _connection.Open();
                if (command.Connection.State == ConnectionState.Open)
                {
                    first = command.ExecuteScalar();
                    _connection.Close();
                }
                else
                    _logger.Error("Command " + query + " can not execute because db connection is not open. Connection state is: " + command.Connection.State.ToString());
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error executing select command: ");
                    errorSb.Append(query);
                    _logger.Error(errorSb.ToString(), ex);
                }
                first = null;
            }

            return first;
        }

        /// <summary>
        /// Unlike SelectDB and ExecuteSQL with parameters, this method checks that both arrays have
        /// the same length. When they differ, it logs an error, skips the query and returns null.
        /// </summary>
        public Object SelectScalarParameters(String query, String[] fields, String[] values)
        {
            Object first = null;
            try
            {
                if (fields.Length == values.Length)
                {
                    FbCommand command = new FbCommand();
                    command.Connection = _connection;
                    command.CommandText = query;

                    for (int i = 0; i < fields.Length; i++)
                    {
                        command.Parameters.Add(fields[i], values[i]);
                    }

                    _connection.Open();
                    if (command.Connection.State == ConnectionState.Open)
                    {
                        first = command.ExecuteScalar();
                        _connection.Close();
                    }
                    else
                        _logger.Error("Command " + query + " can not execute because db connection is not open. Connection state is: " + command.Connection.State.ToString());
                }
                else
                    _logger.Error("Can not perform Select. Number of fields is not equal to number of values");
                       
            }
            catch (Exception ex)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                {
                    _logger.Error("An error occurred. Closing DB connection.");
                    _connection.Close();
                }
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder errorSb = new StringBuilder("Error executing select command: ");
                    errorSb.Append(query);
                    _logger.Error(errorSb.ToString(), ex);
                }
                first = null;
            }

            return first;
        }

        /// <summary>
        /// Connects as the fixed SYSDBA account to a Firebird server at the local loopback address,
        /// with the file path as the database name. The file must therefore be served by a server
        /// running on this same host.
        /// </summary>
        private String BuildConnectString(String dbLocation)
        {
            
            FbConnectionStringBuilder builder = new FbConnectionStringBuilder();
            builder.UserID = "SYSDBA";
            builder.Password = "masterkey";
            builder.Dialect = 3;
            builder.Database = dbLocation;
            builder.DataSource = "127.0.0.1";
            // Default selects the client/server mode rather than the embedded engine.
            builder.ServerType = FbServerType.Default;

            return builder.ToString();
        }

        /// <summary>
        /// Replaces any existing connection with a new FbConnection that is not yet opened. Only
        /// the constructor calls this method, and at that point _connection is still null, so
        /// problems with reaching the server show up later at the first Open.
        /// </summary>
        private void ConnectDB(String connectionString)
        {
            try
            {
                if (_connection != null)
                {
                    _connection.Close();
                    _connection.Dispose();
                }
                _connection = new FbConnection(connectionString);
            }
            catch (Exception ex)
            {
                if(_connection != null)
                {
                    _connection.Close();
                    _connection.Dispose();
                }
                _logger.Error("Can not Connect DB", ex);

            }
        }
    }
}
