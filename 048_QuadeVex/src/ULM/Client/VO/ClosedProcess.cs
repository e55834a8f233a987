/*
 * An immutable record of one closed process, with an ID taken from a static counter that every
 * constructor call advances, so IDs are unique within a run.
 */
using System;
using QuadeVex.ULM.Shared.Enums;

namespace QuadeVex.ULM.Client.VO
{
    //--------------------------------------------------------------------
    public class ClosedProcess
    {
        //-----------------------------------------------------
        private string _processPath;
        private string _documentPath;
        private int _id;
        private DateTime _closeTime;
        private ShutdownReasons _reason;

        /// <summary>
        /// Shared by all instances; it starts at 0 and grows by one per constructed record, whether
        /// or not that record is later stored.
        /// </summary>
        private static int _indexer;
        //-----------------------------------------------------

        //-----------------------------------------------------
        public ClosedProcess(string processPath, string documentPath, DateTime closeTime, ShutdownReasons shutdownReason)
        {
            _processPath = processPath;
            _documentPath = documentPath;
            _closeTime = closeTime;
            _reason = shutdownReason;

            // The current value is taken, then advanced: the first record gets ID 0 and Indexer
            // then reads 1, so Indexer - 1 names the newest record built.
            _id = _indexer;
            _indexer++;
        }
        //-----------------------------------------------------

        #region -------------------- Properties --------------------
        //-----------------------------------------------------
        /// <summary>
        /// Holds the index that the next closed process will get. 
        /// </summary>
        public static int Indexer { get { return _indexer; } }
        //-----------------------------------------------------

        //-----------------------------------------------------
        public int ID { get { return _id; } }
        //-----------------------------------------------------

        //-----------------------------------------------------
        public string ProcessPath { get { return _processPath; } }
        //-----------------------------------------------------

        //-----------------------------------------------------
        public string DocumentPath { get { return _documentPath; } }
        //-----------------------------------------------------

        //-----------------------------------------------------
        public DateTime CloseTime { get { return _closeTime; } }
        //-----------------------------------------------------

        //-----------------------------------------------------
        public ShutdownReasons ShutdownReason { get { return _reason; } }
        //-----------------------------------------------------
        #endregion -------------------- Properties --------------------
    }
}
