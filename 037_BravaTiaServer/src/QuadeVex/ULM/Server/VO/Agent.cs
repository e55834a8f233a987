/*
 * Holds what the server knows about one agent machine: the address and port used for replies, the
 * processes it reported keyed by process id, and the times used to judge idleness and liveness.
 * The server changes these objects in place under its lock rather than replacing them.
 */
using System;
using System.Collections.Generic;

namespace QuadeVex.ULM.Server.VO
{
    public class Agent
    {
        private string _agentHostName;
        private string _agentIpAddress;
        private int _port;
        private Dictionary<int, AgentProcess> _processes;
        private DateTime _recentAliveTime;
        /// <summary>
        /// Idle time in seconds as reported by the agent; the server multiplies it by 1000 before
        /// comparing it to its millisecond timeout.
        /// </summary>
        private double _userIdleTime;

        public Agent(string hostName, string ip, int port)
        {
            _agentHostName = hostName;
            _agentIpAddress = ip;
            _port = port;
            _processes = new Dictionary<int, AgentProcess>();
            _userIdleTime = 0;
            // Starting the alive time at creation gives a new agent a full grace period before
            // dead-agent cleanup.
            _recentAliveTime = DateTime.Now; 
        }

        public string AgentHostName
        {
            get { return _agentHostName; }
        }

        public string AgentIpAddress
        {
            get { return _agentIpAddress; }
            set { _agentIpAddress = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public Dictionary<int, AgentProcess> Processes
        {
            get { return _processes; }
        }

        public double UserIdleTime
        {
            get { return _userIdleTime; }
            set { _userIdleTime = value; }
        }

        public DateTime RecentAliveTime
        {
            get { return _recentAliveTime; }
            set { _recentAliveTime = value; }
        }
    }
}
