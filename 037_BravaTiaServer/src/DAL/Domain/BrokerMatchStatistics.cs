/*
 * Holds an ID with three counters for failures, inserts and updates, and has no behaviour of its
 * own.
 */
namespace BravaTia.Server.DAL.Domain
{
	public class BrokerMatchStatistics
	{
		public virtual int ID{ get; set; }

		public virtual int FailureCounter { get; set; }

		public virtual int InsertCounter { get; set; }

		public virtual int UpdateCounter { get; set; }

		public BrokerMatchStatistics()
		{
		}					
	}
}
