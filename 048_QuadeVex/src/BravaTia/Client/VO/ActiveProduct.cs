/*
 * Holds a record of a workstation, a user name and a start time, set once through the constructor
 * and afterwards exposed only through getter-only properties.
 */
using System;

namespace QuadeVex.BravaTia.Client.VO
{
    public class ActiveProduct
    {
        private string _workstation;
        private string _userName;
        private DateTime _startTime;

        /// <summary>
        /// Arguments are stored exactly as given, with no null checks or validation, so a null name
        /// reads back as null.
        /// </summary>
        public ActiveProduct(string workstation, string userName, DateTime startTime)
        {
            _workstation = workstation;
            _userName = userName;
            _startTime = startTime;
        }

        public string Workstation
        {
            get { return _workstation; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
        }
    }
}
