/*
 * Combines several alert conditions with logical operators. Each list sits in a plain backing
 * field behind its property, and nothing checks that the two lengths fit each other.
 */
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class AlertRequest
    {
        private List<AlertQuery> _queries;
        private List<string> _logicalOperators;

        public List<AlertQuery> Queries
        {
            get { return _queries; }
            set { _queries = value; }
        }

        public List<string> LogicalOperators
        {
            get { return _logicalOperators; }
            set { _logicalOperators = value; }
        }
    }
}
