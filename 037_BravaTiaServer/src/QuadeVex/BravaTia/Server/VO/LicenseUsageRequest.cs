/*
 * Holds a product, a server, a start and end time, and a resolution kept as free text. The
 * constructor copies them unchecked, so an end time before the start or an empty resolution is
 * accepted. Every field can be changed afterwards through its property.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO
{
    public class LicenseUsageRequest
    {
        private String _productName;
        private String _serverName;
        private DateTime _startTime;
        private DateTime _endTime;
        private String _resolution;

        public LicenseUsageRequest(String productName, String serverName, DateTime startTime, DateTime endTime, String resolution)
        {
            _productName = productName;
            _serverName = serverName;
            _startTime = startTime;
            _endTime = endTime;
            _resolution = resolution;
        }

        public String ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }

        public String ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        public DateTime EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }

        public String Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }
        }

    }
}
