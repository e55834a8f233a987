/*
 * Takes the hostname column of one DataRow as a string. A missing column makes the indexer throw,
 * and a database null becomes an empty string through DBNull.ToString.
 */
using System;
using System.Data;

namespace QuadeVex.BravaTia.Server.VO
{
    public class UnmanagedWorkstationsResponse
    {
        private String _hostname;

        public UnmanagedWorkstationsResponse(DataRow row)
        {
            _hostname = row["hostname"].ToString();
        }

        public String Hostname
        {
            get { return _hostname; }
            set { _hostname = value; }
        }
    }
}
