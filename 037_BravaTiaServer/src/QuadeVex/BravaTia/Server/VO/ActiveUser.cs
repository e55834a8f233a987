using System;
using System.Data;

namespace QuadeVex.BravaTia.Server.VO
{
    /// <summary>A row of the active users query (user_name column).</summary>
    public class ActiveUser
    {
        private String _userName;

        public ActiveUser(DataRow row)
        {
            _userName = row["user_name"].ToString();
        }

        public String UserName
        {
            get { return _userName; }
        }
    }
}
