/*
 * Fills, counts and clears a temporary table of (process name, record ID) pairs used as a
 * no-delete filter, by building raw SQL strings and running them through a QueryExecutor created
 * from one NHibernate session. Explicit ID lists are deduplicated and written in batches of 100,
 * with a per-statement form chosen by database type. The nested builder instead collects SELECT
 * statements over mapped entity tables and copies their results into the table in one INSERT ...
 * SELECT. Deletion and counting go through HQL and LINQ on the mapped TmpNoDelete entity, not raw
 * SQL.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
    using DbCore = global::SeltaNo.DbCore;

    public sealed class DeleteFilterService
    {
        /// <summary>
        /// Shared by both insert paths; each caller appends either a VALUES list or a SELECT/UNION
        /// body after this column list.
        /// </summary>
        private static readonly string InsertHeader = $"INSERT INTO {Tables.JALDEREN_TMP_NO_DELETE} (PROCESS_NAME, RECORD_ID)";

        /// <summary>
        /// Doubles single quotes so a process name can sit inside a SQL string literal; a null
        /// stays null and becomes an empty literal once interpolated.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Collects SELECT statements that each yield (process name, record ID) rows, then runs
        /// them all as a single INSERT whose body is their UNION. Calls chain, and nothing touches
        /// the database until Insert.
        /// </summary>
        public sealed class InsertRecordIdsForProcess
        {
            private IList<string> Selects { get; } = new List<string>();

            internal InsertRecordIdsForProcess(QueryExecutor executor, ISessionFactory sessionFactory)
            {
                if (executor == null)
                {
                    throw new ArgumentNullException(nameof(executor));
                }
                Executor = executor;
                SessionFactory = sessionFactory;
            }
            private QueryExecutor Executor { get; }
            private ISessionFactory SessionFactory { get; }
            /// <summary>
            /// Resolves the property in the lambda to its mapped column via NHibernate class
            /// metadata. Single throws unless the property maps to exactly one column, and a lambda
            /// that is not a plain member access, or an entity without an AbstractEntityPersister,
            /// ends in ArgumentException. A null process name is written as the quoted text NULL,
            /// not a SQL null.
            /// </summary>
            public InsertRecordIdsForProcess Append<TEntity, TRecordIdProperty>(System.Linq.Expressions.Expression<Func<TEntity, TRecordIdProperty>> recordIdProperty, string processName, bool applyIsNotNullFilter = true)
            {
                if (recordIdProperty == null)
                {
                    throw new ArgumentNullException(nameof(recordIdProperty));
                }
                if (recordIdProperty.Body is System.Linq.Expressions.MemberExpression memberExpression
                    && SessionFactory.GetClassMetadata(typeof(TEntity)) is NHibernate.Persister.Entity.AbstractEntityPersister persister)
                {
                    var columnName = persister.GetPropertyColumnNames(memberExpression.Member.Name).Single();
                    var isNotNullCondition = applyIsNotNullFilter
                        ? $" WHERE {columnName} IS NOT NULL"
                        : string.Empty;
                    // For example, processName "Cleanup" and column RECORD_ID on table T give:
                    // SELECT DISTINCT 'Cleanup', RECORD_ID FROM T WHERE RECORD_ID IS NOT NULL.
                    var select = $"SELECT DISTINCT '{EscapeLiteral(processName ?? "NULL")}', {columnName} FROM {persister.TableName}{isNotNullCondition}";
                    AppendProcessNameRecordIdSelect(select);
                }
                else
                {
                    throw new ArgumentException($"Cannot build select for process:'{processName}', entity:{typeof(TEntity).Name}.");
                }
                return this;
            }
            /// <summary>
            /// Takes raw SQL as given; it must return exactly two columns in PROCESS_NAME,
            /// RECORD_ID order to fit the INSERT header.
            /// </summary>
            public InsertRecordIdsForProcess AppendProcessNameRecordIdSelect(string sqlSelect)
            {
                if (sqlSelect == null)
                {
                    throw new ArgumentNullException(nameof(sqlSelect));
                }
                Selects.Add(sqlSelect);
                return this;
            }
            public int Insert()
            {
                // UNION, not UNION ALL, so rows repeated across selects are inserted only once.
                var selects = string.Join(Environment.NewLine + "UNION" + Environment.NewLine, Selects);
                var query = InsertHeader + Environment.NewLine + selects;
                return Executor.Execute(query);
            }
        }

        /// <summary>
        /// Holds on to the session through the executor, so the service lives only as long as that
        /// session is usable.
        /// </summary>
        public DeleteFilterService(ISession session, DbCore.DatabaseType dbType)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            Executor = QueryExecutor.Create(session);
            SessionFactory = session.SessionFactory;
            DatabaseType = dbType;
        }
        private QueryExecutor Executor { get; }
        private ISessionFactory SessionFactory { get; }
        private DbCore.DatabaseType DatabaseType { get; }

        /// <summary>
        /// With no process name, counts every row in the table.
        /// </summary>
        public int Count(string processName = null)
        {
            return Executor.Execute(session =>
            {
                var query = session.Query<TmpNoDelete>();
                if (processName != null)
                {
                    return query.Count(item => item.ProcessName == processName);
                }
                return query.Count();
            });
        }
        /// <summary>
        /// Each call returns a fresh builder with an empty list of selects.
        /// </summary>
        public InsertRecordIdsForProcess InsertFromOtherTables()
        {
            return new InsertRecordIdsForProcess(Executor, SessionFactory);
        }

        /// <summary>
        /// Duplicate IDs are dropped by the HashSet, and the index assigned after dedup splits them
        /// into groups of 100. For example, 250 distinct IDs give indexes 0–249 and groups 0, 1 and
        /// 2 of 100, 100 and 50 rows, so three statements run. The return value is the sum of their
        /// row counts. An empty input runs no statement and returns 0.
        /// </summary>
        public int Insert(string processName, IEnumerable<int> recordIds)
        {
            if (recordIds == null)
            {
                throw new ArgumentNullException(nameof(recordIds));
            }
            var recordIdSet = recordIds as HashSet<int> ?? new HashSet<int>(recordIds);

            return recordIdSet
                .Select((recordId, index) => new { index, recordId })
                .GroupBy(item => item.index / 100, item => item.recordId)
                .Sum(batch => InsertInternal(processName, batch));
        }
        public int Delete(string processName)
        {
            // Builds an HQL delete on the mapped entity, so the table and column names come from
            // the mapping rather than from InsertHeader.
            var table = DbCore.HqlLayer.Hql.Table<TmpNoDelete>();
            var processNameColumn = table.Column<string>(item => item.ProcessName);
            var deleteByProcessName = DbCore.HqlLayer.Hql.Delete(table, DbCore.HqlLayer.Hql.Equal(processNameColumn, processName));
            return Executor.ExecuteUpdate(deleteByProcessName);
        }
        public int DeleteAll()
        {
            // A null condition means no WHERE clause, so every process's rows are removed.
            var deleteAll = DbCore.HqlLayer.Hql.Delete(DbCore.HqlLayer.Hql.Table<TmpNoDelete>(), null);
            return Executor.ExecuteUpdate(deleteAll);
        }

        private int InsertInternal(string processName, IEnumerable<int> recordIds)
        {
            if (recordIds == null)
            {
                throw new ArgumentNullException(nameof(recordIds));
            }
            var query = GetQuery(processName, recordIds);
            return Executor.Execute(query);
        }
        /// <summary>
        /// Firebird gets an EXECUTE BLOCK with one INSERT per row. Every other database type gets a
        /// single multi-row VALUES insert.
        /// </summary>
        private string GetQuery(string processName, IEnumerable<int> recordIds)
        {
            string query = null;
            var dbType = DatabaseType;
            if (dbType == DbCore.DatabaseType.Firebird)
            {
                query = FirebirdQuery(processName, recordIds);
            }
            else
            {
                query = AllDBsQuery(processName, recordIds);
            }
            return query;
        }
        /// <summary>
        /// Produces EXECUTE BLOCK AS BEGIN, then each INSERT ... VALUES terminated by a semicolon,
        /// then END; and runs it as one statement.
        /// </summary>
        private string FirebirdQuery(string processName, IEnumerable<int> recordIds)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("EXECUTE BLOCK AS BEGIN");
            var rows = recordIds.Select(recordId => $"{InsertHeader} VALUES ('{EscapeLiteral(processName)}', {recordId})");
            var union = string.Join(";" + Environment.NewLine, rows);
            builder.Append(union);
            builder.AppendLine(";");
            builder.AppendLine("END;");
            return builder.ToString();
        }
        /// <summary>
        /// For IDs 5 and 7 with name P, this yields the header, then VALUES, then ('P', 5) and
        /// ,('P', 7) on separate lines.
        /// </summary>
        private string AllDBsQuery(string processName, IEnumerable<int> recordIds)
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(InsertHeader);
            builder.AppendLine("VALUES");
            var rows = recordIds.Select(recordId => $"('{EscapeLiteral(processName)}', {recordId})");
            var union = string.Join(Environment.NewLine + ",", rows);
            builder.AppendLine(union);
            return builder.ToString();
        }
    }
}
