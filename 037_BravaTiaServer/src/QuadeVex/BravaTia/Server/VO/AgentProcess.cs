/*
 * Describes one process reported by an agent. Its name and process ID are fixed at construction,
 * while host, user, session, idle time, last cycle time and database ID are filled in later
 * through setters. ProcessIdInDB starts at -1 until a caller assigns a value.
 */
using System;
using System.Collections.Generic;

namespace QuadeVex.BravaTia.Server.VO
{
    public class AgentProcess
    {
        private String _processName;
        private int _processId;
        private List<String> _products;
        private double _idleTime;
        private DateTime _recentCycleInfoTime;
        /// <summary>
        /// HostName is the only text field left null at construction; UserName and SessionID start
        /// as empty strings.
        /// </summary>
        private String _hostName;
        private String _userName;
        private String _sessionID;
        private int _dbID;

        public AgentProcess(String processName, int processID)
        {
            _processName = processName;
            _processId = processID;
            _products = new List<String>();
            _idleTime = 0;
            _recentCycleInfoTime = DateTime.Now;
            _dbID = -1;
            _userName = "";
            _sessionID = "";
        }

        public int ProcessIdInDB
        {
            get { return _dbID; }
            set { _dbID = value; }
        }

        public String ProcessName
        {
            get { return _processName; }
        }

        public int ProcessID
        {
            get { return _processId; }
        }

        public String HostName
        {
            get { return _hostName; }
            set { _hostName = value; }
        }

        public String UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public String SessionID
        {
            get { return _sessionID; }
            set { _sessionID = value; }
        }

        /// <summary>
        /// Returns the stored list itself, so callers add or remove product names on this object's
        /// own list rather than on a copy.
        /// </summary>
        public List<String> Products
        {
            get { return _products; }
        }
        public double IdleTime
        {
            get { return _idleTime; }
            set { _idleTime = value; }
        }
        public DateTime RecentCycleInfoTime
        {
            get { return _recentCycleInfoTime; }
            set { _recentCycleInfoTime = value; }
        }
    }
}
