/*
 * Runs work over large ID lists in fixed-size chunks, so no single database call gets more
 * parameters than the chunk size. ProcessQuery binds each chunk to one list parameter of an
 * NHibernate query and sums the update counts. ProcessDeleteGroup hands each chunk to a caller's
 * delete callback and reports progress after each chunk. The query and parameter name are kept in
 * fields, which ProcessUpdateChunk reads, so ProcessQuery must set them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL
{
    public class DalChunkProcessor
    {
        private readonly int _chunkSize;
        private IQuery _query;
        private string _paramName;
        public DalChunkProcessor(int chunkSize)
        {
            _chunkSize = chunkSize;
        }

        /// <summary>
        /// A list no larger than the chunk size, including an empty one, is executed once as a
        /// whole. Otherwise, with chunk size 1000 and 2500 IDs, three updates run with 1000, 1000
        /// and 500 IDs and the summed rows are returned. With chunk size 0, a non-empty list runs
        /// nothing and returns 0.
        /// </summary>
        public int ProcessQuery<T>(IQuery query, ICollection<T> paramsList, string paramName)
        {
            this._query = query;
            this._paramName = paramName;

            var rowsAffected = 0;
            var skipCount = 0;
            if (paramsList.Count <= this._chunkSize)
            {
                return ProcessUpdateChunk(paramsList);
            }

            var chunkArray = GetNextChunkArray(paramsList, skipCount);
            while (chunkArray.Any())
            {
                rowsAffected += ProcessUpdateChunk(chunkArray);
                skipCount += this._chunkSize;
                chunkArray = GetNextChunkArray(paramsList, skipCount);
            }

            return rowsAffected;
        }

        public void ProcessDeleteGroup(Action<IList<int>, string, IList<EntityCreationSource>, ILog> deleteAction, Action<DataCleanup> updateAction,
                                        IList<int> groupsToDelete, string processName, IList<EntityCreationSource> creationSources,
                                        DataCleanup groupsDataCleanup, ILog log)
        {
            var skipCount = 0;
            var chunkArray = GetNextChunkArray(groupsToDelete, skipCount);
            while (chunkArray.Any())
            {
                deleteAction(chunkArray, processName, creationSources, log);
                skipCount += this._chunkSize;
                // Progress adds onto the existing count and is reported after every chunk. For
                // example, 250 groups with chunk size 100 add 100, 100 and then 50.
                groupsDataCleanup.NumberOfRecordsHandled = groupsDataCleanup.NumberOfRecordsHandled + chunkArray.Length;
                updateAction(groupsDataCleanup);
                chunkArray = GetNextChunkArray(groupsToDelete, skipCount);
            }
        }

        private T[] GetNextChunkArray<T>(IEnumerable<T> groupIDs, int skipCount)
        {
            var query = groupIDs.Skip(skipCount).Take(this._chunkSize);
            return query as T[] ?? query.ToArray();
        }

        private int ProcessUpdateChunk<T>(IEnumerable<T> chunk)
        {
            this._query.SetParameterList(this._paramName, chunk);
            return this._query.ExecuteUpdate();
        }
    }
}
