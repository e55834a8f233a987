/*
 * Holds one usage record built from a DataRow with the columns start_time, end_time, hostname,
 * vendor, server and name. BuildUserUsageMessage in XMLBuilder turns a list of these into PRODUCT
 * elements. Every field has a public setter, so a record can be changed after it is built.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO {
    public class UserUsageResponse {

        private DateTime? _startTime;
        private DateTime? _endTime;
        private string _hostName;
        private string _vendor;
        private string _server;
        private string _name;

        public UserUsageResponse(System.Data.DataRow row) {
            try {
                // A DBNull time becomes null. The catch also turns any failure into null, such as
                // a missing column or a value that is not a DateTime.
                if (row["start_time"].GetType() == typeof(DBNull)) {
                    _startTime = null;
                } else {
                    _startTime = (DateTime?)row["start_time"];
                }
            } catch {
                _startTime = null;
            }
            try {
                if (row["end_time"].GetType() == typeof(DBNull)) {
                    _endTime = null;
                } else {
                    _endTime = (DateTime?)row["end_time"];
                }
            } catch {
                _endTime = null;
            }
            // These string columns have no guard. A missing column throws out of the constructor,
            // and a DBNull value becomes an empty string through ToString.
            _hostName = row["hostname"].ToString();
            _vendor = row["vendor"].ToString();
            _server = row["server"].ToString();
            _name = row["name"].ToString();
        }

        public DateTime? StartTime {
            get { return _startTime; }
            set { _startTime = value; }
        }
        public DateTime? EndTime {
            get { return _endTime; }
            set { _endTime = value; }
        }
        public string HostName {
            get { return _hostName; }
            set { _hostName = value; }
        }
        public string Vendor {
            get { return _vendor; }
            set { _vendor = value; }
        }
        public string Server {
            get { return _server; }
            set { _server = value; }
        }
        public string Name {
            get { return _name; }
            set { _name = value; }
        }
    }
}
