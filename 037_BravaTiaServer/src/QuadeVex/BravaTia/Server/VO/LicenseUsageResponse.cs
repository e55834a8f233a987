/*
 * Pairs a time span from From to To with an integer level. All three values are set in the
 * constructor and writable afterwards, with no check that From comes before To.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO
{
    public class LicenseUsageResponse
    {
        private DateTime _from;
        private DateTime _to;
        private int _level;

        public LicenseUsageResponse(DateTime from, DateTime to, int level)
        {
            _from = from;
            _to = to;
            _level = level;
        }

        public DateTime From
        {
            get { return _from; }
            set { _from = value; }
        }
        public DateTime To
        {
            get { return _to; }
            set { _to = value; }
        }
        public int Level
        {
            get { return _level; }
            set { _level = value; }
        }
    }
}
