// Stands in for Devart dotConnect for MySQL (Devart.Data.MySql): connection, command, reader, transaction, script,
// exception and connection-string builder, each handing on to MySql.Data 8.0.31.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.IO;
using M = global::MySql.Data.MySqlClient;

namespace Devart.Data.MySql
{
    public class MySqlConnection : DbConnection
    {
        internal readonly M.MySqlConnection Inner = new M.MySqlConnection();

        public MySqlConnection() { }

        public MySqlConnection(string connectionString) { ConnectionString = connectionString; }

        // Devart's FoundRows=true (matched rows counted) is MySql.Data's default (UseAffectedRows=false);
        // MySql.Data refuses the key.
        public override string ConnectionString
        {
            // A read gives the string as it was passed on to MySql.Data, without FoundRows and
            // with AutoEnlist added, not the string that was set as Devart's connection returns
            // it.
            get => Inner.ConnectionString;
            set
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                builder.Remove("FoundRows");
                // No automatic joining of an ambient System.Transactions transaction on Open: the
                // server opens none, and under Mono a completed one is left on threads that built
                // an NHibernate session factory, which would leave pooled connections in a
                // transaction ("Nested transactions are not supported").
                builder["AutoEnlist"] = false;
                Inner.ConnectionString = builder.ConnectionString;
            }
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Close() => Inner.Close();
        public override void Open() => MySqlException.Run(() => { Inner.Open(); return 0; });
        // NHibernate asks every connection it opens to join the ambient System.Transactions transaction (none here).
        public override void EnlistTransaction(System.Transactions.Transaction transaction) => Inner.EnlistTransaction(transaction);
        public new MySqlTransaction BeginTransaction() => (MySqlTransaction)BeginDbTransaction(IsolationLevel.Unspecified);
        public new MySqlCommand CreateCommand() => new MySqlCommand(null, this);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new MySqlTransaction(this, isolationLevel == IsolationLevel.Unspecified ? Inner.BeginTransaction() : Inner.BeginTransaction(isolationLevel));

        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class MySqlTransaction : DbTransaction
    {
        internal readonly M.MySqlTransaction Inner;
        private readonly MySqlConnection _connection;

        internal MySqlTransaction(MySqlConnection connection, M.MySqlTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        /// <summary>
        /// Commit and Rollback, like Close and the reader, let MySql.Data's own MySqlException
        /// through. Only Open and the command's Execute methods turn it into this namespace's
        /// MySqlException, which Devart raises for every server error.
        /// </summary>
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class MySqlCommand : DbCommand
    {
        internal readonly M.MySqlCommand Inner = new M.MySqlCommand();
        private MySqlConnection _connection;
        private MySqlTransaction _transaction;

        public MySqlCommand() { }

        public MySqlCommand(string commandText, MySqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get => Inner.CommandText; set => Inner.CommandText = value; }
        public override int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }
        public override CommandType CommandType { get => Inner.CommandType; set => Inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => Inner.UpdatedRowSource; set => Inner.UpdatedRowSource = value; }

        public new MySqlConnection Connection
        {
            get => _connection;
            set { _connection = value; Inner.Connection = value?.Inner; }
        }

        protected override DbConnection DbConnection { get => Connection; set => Connection = (MySqlConnection)value; }
        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set { _transaction = (MySqlTransaction)value; Inner.Transaction = _transaction?.Inner; }
        }

        public override void Cancel() => Inner.Cancel();
        public override void Prepare() => Inner.Prepare();
        protected override DbParameter CreateDbParameter() => Inner.CreateParameter();
        public new MySqlDataReader ExecuteReader() => new MySqlDataReader(ExecuteDbDataReader(CommandBehavior.Default));
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => MySqlException.Run(() => Inner.ExecuteReader(behavior));
        public override int ExecuteNonQuery() => MySqlException.Run(Inner.ExecuteNonQuery);
        public override object ExecuteScalar() => MySqlException.Run(Inner.ExecuteScalar);
    }

    public class MySqlDataReader : DbDataReader
    {
        private readonly DbDataReader _inner;

        internal MySqlDataReader(DbDataReader inner) { _inner = inner; }

        public override object this[int ordinal] => _inner[ordinal];
        public override object this[string name] => _inner[name];
        public override int Depth => _inner.Depth;
        public override int FieldCount => _inner.FieldCount;
        public override bool HasRows => _inner.HasRows;
        public override bool IsClosed => _inner.IsClosed;
        public override int RecordsAffected => _inner.RecordsAffected;
        public override void Close() => _inner.Close();
        public override bool GetBoolean(int ordinal) => _inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => _inner.GetName(ordinal);
        public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
        public override string GetString(int ordinal) => _inner.GetString(ordinal);
        public override object GetValue(int ordinal) => _inner.GetValue(ordinal);
        public override int GetValues(object[] values) => _inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
        public override bool NextResult() => _inner.NextResult();
        public override bool Read() => _inner.Read();
    }

    /// <summary>Devart reports the server's error number (e.g. 1146, no such table) as ErrorCode.</summary>
    public class MySqlException : DbException
    {
        internal MySqlException(M.MySqlException inner) : base(inner.Message, inner) { HResult = inner.Number; }

        internal static T Run<T>(Func<T> call)
        {
            try { return call(); }
            catch (M.MySqlException e) { throw new MySqlException(e); }
        }
    }

    public class MySqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>
        /// Each property reads the raw key, so a key not set yet throws ArgumentException from
        /// DbConnectionStringBuilder's indexer instead of giving Devart's default value (for Port,
        /// 3306).
        /// </summary>
        public string Server { get => (string)this["Server"]; set => this["Server"] = value; }
        public int Port { get => Convert.ToInt32(this["Port"]); set => this["Port"] = value; }
        public string Database { get => (string)this["Database"]; set => this["Database"] = value; }
        public string UserId { get => (string)this["User Id"]; set => this["User Id"] = value; }
        public string Password { get => (string)this["Password"]; set => this["Password"] = value; }
        public int DefaultCommandTimeout { get => Convert.ToInt32(this["Default Command Timeout"]); set => this["Default Command Timeout"] = value; }
    }

    public class MySqlStatementExecuteEventArgs : EventArgs
    {
        internal MySqlStatementExecuteEventArgs(int lineNumber, int linePosition, string text)
        {
            LineNumber = lineNumber;
            LinePosition = linePosition;
            Text = text;
        }

        public int LineNumber { get; }
        public int LinePosition { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Runs a script statement by statement (DELIMITER understood, split by MySql.Data's own script parser) on an open
    /// connection. As in Devart, MySqlStatementExecute fires before each statement runs, so a handler that logs it has
    /// named the failing statement when Execute throws.
    /// </summary>
    public class MySqlScript : IDisposable
    {
        private static readonly System.Reflection.MethodInfo BreakIntoStatements = typeof(M.MySqlScript).GetMethod(
            "BreakIntoStatements", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        private readonly string _text;
        private readonly MySqlConnection _connection;

        public MySqlScript(TextReader reader, MySqlConnection connection)
        {
            _text = reader.ReadToEnd();
            _connection = connection;
        }

        public event EventHandler<MySqlStatementExecuteEventArgs> MySqlStatementExecute;

        /// <summary>Kept for callers; MySql.Data's script runs with the connection's Default Command Timeout.</summary>
        public int CommandTimeout { get; set; }

        public int Execute()
        {
            string mode;
            using (var command = new MySqlCommand("SELECT @@SESSION.sql_mode", _connection))
                mode = Convert.ToString(command.ExecuteScalar()).ToUpperInvariant();
            var statements = (IEnumerable)BreakIntoStatements.Invoke(new M.MySqlScript(_connection.Inner, _text),
                new object[] { mode.Contains("ANSI_QUOTES"), mode.Contains("NO_BACKSLASH_ESCAPES") });
            int count = 0, offset = 0;
            foreach (object statement in statements)
            {
                string text = (string)statement.GetType().GetField("text").GetValue(statement);
                if (string.IsNullOrEmpty(text))
                    continue;
                int at = _text.IndexOf(text, offset, StringComparison.Ordinal);
                if (at >= 0)
                    offset = at;
                int lineStart = _text.LastIndexOf('\n', Math.Max(offset - 1, 0)) + 1;
                int line = 1;
                for (int i = 0; i < offset; i++)
                    if (_text[i] == '\n') line++;
                MySqlStatementExecute?.Invoke(this, new MySqlStatementExecuteEventArgs(line, offset - lineStart + 1, text));
                // One statement a script (a delimiter that never occurs), which lets it use @variables as before.
                var single = new M.MySqlScript(_connection.Inner, text) { Delimiter = "\u0001" };
                MySqlException.Run(single.Execute);
                count++;
            }
            return count;
        }

        public void Dispose() { }
    }
}
