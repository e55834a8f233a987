/*
 * Holds what the server keeps about one agent machine. The host name is fixed at construction; the
 * IP address, user idle time and last-alive time can all be replaced later. A new agent starts
 * with idle time 0 and its alive time set to the local clock at creation.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO
{
    public class Agent
    {
        private String _agentHostName;
        private String _agentIpAddress;
        private DateTime _recentAliveTime;
        private double _userIdleTime;

        public Agent(String hostName, String ip)
        {
            _agentHostName = hostName;
            _agentIpAddress = ip;
            _userIdleTime = 0;
            _recentAliveTime = DateTime.Now;
        }

        public String AgentHostName
        {
            get { return _agentHostName; }
        }

        public String AgentIpAddress
        {
            get {return _agentIpAddress;}
            set { _agentIpAddress = value; }
        }

        public double UserIdleTime
        {
            get {return _userIdleTime;}
            set {_userIdleTime = value;}
        }

        public DateTime RecentAliveTime
        {
            get {return _recentAliveTime;}
            set {_recentAliveTime = value;}
        }
    }
}
