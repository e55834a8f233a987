/*
 * Base for the router repositories; it holds the customer name used to open database sessions and
 * a logger named after the concrete subclass.
 */
using log4net;

namespace BravaTia.Server.DAL.Repositories.Router
{
    public abstract class RouterBaseRepository
    {
        /// <summary>
        /// Customer name used in DB connection string
        /// </summary>
        public string CustomerName;
        protected ILog _logger;

        /// <summary>
        /// Sets neither field, so CustomerName and _logger stay null.
        /// </summary>
        public RouterBaseRepository()
        {
        }

        public RouterBaseRepository(string customerName)
        {
            CustomerName = customerName;
            _logger = log4net.LogManager.GetLogger(this.GetType());
        }

    }
}
