using System;
using QuadeVex.BravaTia.Shared.Enums;

namespace QuadeVex.BravaTia.Shared.VO
{
    /// <summary>
    /// A process whose closing the extension reported; each one gets the next ID.
    /// </summary>
    public class ClosedProcess
    {
        private static int _indexer;

        public ClosedProcess(string processPath, string documentPath, DateTime closeTime, ShutdownReasons shutdownReason)
        {
            ProcessPath = processPath;
            DocumentPath = documentPath;
            CloseTime = closeTime;
            ShutdownReason = shutdownReason;
            ID = _indexer++;
        }

        /// <summary>The index that the next closed process will get.</summary>
        public static int Indexer { get { return _indexer; } }
        public int ID { get; private set; }
        public string ProcessPath { get; private set; }
        public string DocumentPath { get; private set; }
        public DateTime CloseTime { get; private set; }
        public ShutdownReasons ShutdownReason { get; private set; }
    }
}
