/*
 * Describes one process reported by an agent: its name and id, the product names it uses, its idle
 * time and when its latest cycle report was noted. XmlAnalyzer.GetProcess fills the product list
 * and idle time, and LMUtils.LocateOrphanLicenses reads the product list.
 */
using System;
using System.Collections.Generic;

namespace QuadeVex.ULM.Server.VO
{
    public class AgentProcess
    {
        private String _processName;
        private int _processId;
        
        private List<String> _products;

        private double _idleTime;
        private DateTime _recentCycleInfoTime;

        public AgentProcess(String processName, int processID)
        {
            _processName = processName;
            _processId = processID;
            _products = new List<string>();
            _idleTime = 0.0;
            // Starts at the local time of construction.
            _recentCycleInfoTime = DateTime.Now;
        }

        public String ProcessName
        {
            get { return _processName; }
        }
        
        public int ProcessID
        {
            get { return _processId; }
        }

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
