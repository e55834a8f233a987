/*
 * Keeps one running set of broker match counters, stored as the single BrokerMatchStatistics row
 * with ID 1 in the session opened for CustomerName.
 */
using BravaTia.Server.DAL.Domain;
using NHibernate;
using BravaTia.LicenseManager.Plugin;

using log4net;

namespace BravaTia.Server.DAL.Repositories
{
	public class BrokerMatchStatisticsRepository
	{
        #region members
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BrokerMatchStatisticsRepository));
        public string CustomerName;
        #endregion

        #region constructor(s)
        public BrokerMatchStatisticsRepository(string custName)
        {
            CustomerName = custName;
        }

        #endregion			
		
		#region methods

        /// <summary>
        /// Adds the three counts to the stored totals in one transaction. The first call finds no
        /// row 1 and inserts the arguments as they are, and later calls add to them. So (2, 5, 7)
        /// followed by (1, 1, 1) leaves failures 3, updates 6 and inserts 8.
        /// </summary>
        public void Update(int failureCounter, int updateCounter, int insertCounter)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                BrokerMatchStatistics rec = session.Get<BrokerMatchStatistics>(1);
                if (rec == null)
                {
                    // ID is set explicitly so that this is the row the Get above finds on the next
                    // call.
                    rec = new BrokerMatchStatistics()
                    {
                        FailureCounter = failureCounter,
                        ID = 1,
                        InsertCounter = insertCounter,
                        UpdateCounter = updateCounter
                    };

                    session.Save(rec);
                }
                else
                {
                    rec.UpdateCounter += updateCounter;
                    rec.InsertCounter += insertCounter;
                    rec.FailureCounter += failureCounter;

                    session.Update(rec);
                }
                transaction.Commit();

            }
        }
		#endregion
	}
}
