/*
 * Takes the user_name column of one DataRow as text; a database null becomes an empty string.
 */
using System;
using System.Data;

namespace QuadeVex.BravaTia.Server.VO
{
    public class UserResponse
    {
        private String _name;

        public UserResponse(DataRow row)
        {
            _name = row["user_name"].ToString();
        }

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
