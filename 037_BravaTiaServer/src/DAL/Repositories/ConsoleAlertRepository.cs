/*
 * Stores and queries console alerts for one customer over NHibernate. Ordinary alerts are saved
 * only if no alert with the same title and server was delivered within the hour before them.
 * Alerts whose Severity is the System name skip that path, and the repository keeps one row for
 * each MessageType and Source, refreshing it in place. The synchronous methods open their own
 * session and transaction per call. AddAsync and AddOrUpdateSystemAlertAsync use a session passed
 * in by the caller and never commit. Bulk clean-up runs raw SQL against the table named by
 * Tables.JALDEREN_EASYADMIN_ALERTS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NHibernate.Criterion;

using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Repositories
{
	public class ConsoleAlertRepository
	{
		private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ConsoleAlertRepository));
		/// <summary>
		/// Chooses which customer's database SessionProducer opens sessions against.
		/// </summary>
		public string CustomerName;

		public ConsoleAlertRepository(string custName)
		{
			CustomerName = custName;
		}

		public void Add(ConsoleAlert alert)
		{
			// System alerts go to the upsert path, so they are never duplicate-checked or inserted
			// as new rows here.
			if (alert.Severity == AlertSeverity.System.ToString())
			{
				AddOrUpdateSystemAlert(alert);
				return;
			}

			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					// Truncation happens before the duplicate check, so the check compares the
					// stored-length title.
					VerifyAlertDetails(alert);

					ConsoleAlert consoleAlertAlias = null;

					// An alert counts as a duplicate if an alert with the same title and server
					// has a delivery time later than one hour before the new one. Example: a new
					// alert at 10:30 is dropped if a match exists at 09:45 (09:45 > 09:30) and
					// saved if the latest match is at 09:15. Matches dated after the new alert
					// also count.
					if (session.QueryOver<ConsoleAlert>(() => consoleAlertAlias)
						.Where(() => consoleAlertAlias.AlertTitle == alert.AlertTitle)
						.Where(() => consoleAlertAlias.ParentServer == alert.ParentServer)
						.Where(() => consoleAlertAlias.DeliveryTimeUTC > alert.DeliveryTimeUTC.Subtract(new TimeSpan(1, 0, 0)))
						.RowCount() == 0)
					{
						session.Save(alert);
					}
                    // The commit runs even when the duplicate check skipped the save, which leaves
                    // nothing changed.
                    transaction.Commit();
				}
			}
		}

		/// <summary>
		/// Shortens an over-long title to 800 characters and a description to 4000, changing the
		/// passed object in place. A 1000-character title becomes its first 800 characters. Text
		/// already within the limit, and null values, are left alone.
		/// </summary>
		static void VerifyAlertDetails(ConsoleAlert alert)
		{
			if (alert.AlertTitle != null && alert.AlertTitle.Length > 799)
			{
				alert.AlertTitle = alert.AlertTitle.Substring(0, 800);
			}
			if (alert.Description != null && alert.Description.Length > 3999)
			{
				alert.Description = alert.Description.Substring(0, 4000);
			}
		}

        /// <summary>
        /// Does the same work as Add against the caller's session and transaction. When
        /// checkForDuplicates is false, the count stays 0 and the alert is always saved.
        /// </summary>
        public async Task AddAsync(ConsoleAlert alert, bool checkForDuplicates, NHibernate.ISession session)
        {
            if (alert.Severity == AlertSeverity.System.ToString())
            {
                await AddOrUpdateSystemAlertAsync(alert, session).ConfigureAwait(false);
                return;
            }

            VerifyAlertDetails(alert);

            //make sure the alert is not a duplicate

            int recordCount = 0;

            if (checkForDuplicates)
            {
                ConsoleAlert consoleAlertAlias = null;

                recordCount = await session.QueryOver<ConsoleAlert>(() => consoleAlertAlias)
                        .Where(() => consoleAlertAlias.AlertTitle == alert.AlertTitle)
                        .Where(() => consoleAlertAlias.ParentServer == alert.ParentServer)
                        .Where(() => consoleAlertAlias.DeliveryTimeUTC > alert.DeliveryTimeUTC.Subtract(new TimeSpan(1, 0, 0)))
                        .RowCountAsync();
            }

            if (recordCount == 0)
            {
                await session.SaveAsync(alert);
            }            
        }

		public void Update(ConsoleAlert alert)
		{
			if (alert.Severity == AlertSeverity.System.ToString())
			{
				AddOrUpdateSystemAlert(alert);
				return;
			}

			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					session.Update(alert);
					transaction.Commit();
				}
			}
		}

		public void Remove(ConsoleAlert alert)
		{
			if (alert.Severity == AlertSeverity.System.ToString())
			{
				RemoveSystemAlert(alert);
				return;
			}

			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					session.Delete(alert);
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// Upsert keyed on MessageType and Source among system-severity rows. The query expects at
		/// most one match. If a row exists, only its time, title and description change, and its
		/// time becomes the current UTC time rather than the incoming alert's time. Otherwise the
		/// incoming alert itself is saved.
		/// </summary>
		public void AddOrUpdateSystemAlert(ConsoleAlert alert)
		{
			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					VerifyAlertDetails(alert);

					ConsoleAlert alertFromDatabase = session.QueryOver<ConsoleAlert>()
						.Where(a => a.Severity == AlertSeverity.System.ToString()
						&& a.MessageType == alert.MessageType
						&& a.Source == alert.Source)
						.SingleOrDefault();

					if (alertFromDatabase != null)
					{
						alertFromDatabase.DeliveryTimeUTC = DateTime.UtcNow;
						alertFromDatabase.AlertTitle = alert.AlertTitle;
						alertFromDatabase.Description = alert.Description;
					}
					else
					{
						alertFromDatabase = alert;
					}

					// SaveOrUpdate handles both branches: the loaded row is updated, and a new
					// alert object is inserted.
					session.SaveOrUpdate(alertFromDatabase);
					transaction.Commit();
				}
			}
		}

        /// <summary>
        /// Same upsert as AddOrUpdateSystemAlert, but inside the caller's session and without
        /// committing.
        /// </summary>
        public async Task AddOrUpdateSystemAlertAsync(ConsoleAlert alert, NHibernate.ISession session)
        {
            VerifyAlertDetails(alert);

            ConsoleAlert alertFromDatabase =
                await session.QueryOver<ConsoleAlert>()
                    .Where(a => a.Severity == AlertSeverity.System.ToString()
                    && a.MessageType == alert.MessageType
                    && a.Source == alert.Source)
                    .SingleOrDefaultAsync();

            if (alertFromDatabase != null)
            {
                alertFromDatabase.DeliveryTimeUTC = DateTime.UtcNow;
                alertFromDatabase.AlertTitle = alert.AlertTitle;
                alertFromDatabase.Description = alert.Description;
            }
            else
            {
                alertFromDatabase = alert;
            }

            await session.SaveOrUpdateAsync(alertFromDatabase);
        }

		/// <summary>
		/// Looks the row up by the passed alert's MessageType and Source, not by its ID, so any
		/// alert object with those two values removes the stored system alert.
		/// </summary>
		public void RemoveSystemAlert(ConsoleAlert alert)
		{
			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					ConsoleAlert alertFromDatabase = session.QueryOver<ConsoleAlert>()
						.Where(a => a.Severity == AlertSeverity.System.ToString()
						&& a.MessageType == alert.MessageType
						&& a.Source == alert.Source)
						.SingleOrDefault();

					// Commit is reached only when a row was found. Otherwise the transaction is
					// disposed with nothing done.
					if (alertFromDatabase != null)
					{
						session.Delete(alertFromDatabase);
						transaction.Commit();
					}					
				}
			}
		}

		/// <summary>
		/// Same removal as RemoveSystemAlert, keyed directly by message type and source without
		/// needing an alert object.
		/// </summary>
		public void ResetSystemAlertByMessageType(ConsoleAlertMessageType messageType, AlertSource source)
		{
			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					ConsoleAlert alertFromDatabase = session.QueryOver<ConsoleAlert>()
						.Where(a => a.Severity == AlertSeverity.System.ToString()
						&& a.MessageType == messageType
						&& a.Source == source)
						.SingleOrDefault();

					if (alertFromDatabase != null)
					{
						session.Delete(alertFromDatabase);
						transaction.Commit();
					}					
				}
			}
		}

		public IList<ConsoleAlert> GetSystemAlerts()
		{
			IList<ConsoleAlert> systemAlerts = null;

			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				// Returns only system-severity alerts, the rows that the other query methods
				// filter out.
				systemAlerts =
					session.QueryOver<ConsoleAlert>().Where(a => a.Severity == AlertSeverity.System.ToString()).List();

				//Before returning the system alert we must grab the alert content out
				//of nhibernate because it is marked lazy
				//if the content is not initialized here, an exception gets generated at the client
				if (systemAlerts != null)
				{
					foreach (var alert in systemAlerts)
					{
						NHibernate.NHibernateUtil.Initialize(alert.Description);
					}
				}
			}

			return systemAlerts;
		}

		/// <summary>
		/// The left join keeps alerts that have no parent server. Both time bounds are exclusive,
		/// and the results come back in delivery-time order.
		/// </summary>
		public IList<ConsoleAlert> GetByAttributes(DateTime startTimeUTC, DateTime? endTimeUTC, List<int> deniedServersIds, bool includeSystemLoginMessages)
		{
			IList<ConsoleAlert> consoleAlerts = null;

			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				ConsoleAlert alertAlias = null;
				LicenseServer serverAlias = null;

				var result = session.QueryOver<ConsoleAlert>(() => alertAlias)
					.Left.JoinAlias(() => alertAlias.ParentServer, () => serverAlias)
					.Where(() => alertAlias.DeliveryTimeUTC > startTimeUTC);

				// A null end time leaves the range open-ended after startTimeUTC.
				if (endTimeUTC != null)
				{
					result.Where(() => alertAlias.DeliveryTimeUTC < endTimeUTC);
				}

                //only return alerts that do not belong to a Disabled Server or are not facades
                result.Where(() => alertAlias.ParentServer == null || !(serverAlias.Enabled == (char)SwitchState.DELETED));

                // System alerts are always excluded here, since GetSystemAlerts returns them.
                result.Where(() => alertAlias.Severity != AlertSeverity.System.ToString());

                // A null or empty denied list adds no server filter, and alerts without a server
                // are always kept.
                if (deniedServersIds != null && deniedServersIds.Count > 0)
                {
                    result.Where(() => alertAlias.ParentServer == null || !(serverAlias.ID.IsIn(deniedServersIds)));
                }

                // Login alerts are filtered out by Source unless the caller asks for them.
                if (!includeSystemLoginMessages)
                {
                    result.Where(() => alertAlias.Source != AlertSource.SystemLogin);
                }


                // Ordering by ID after time gives alerts that share a delivery time a fixed order.
                result = result.OrderBy(() => alertAlias.DeliveryTimeUTC).Asc.
					ThenBy(() => alertAlias.ID).Asc;

				consoleAlerts = result.List();
			}

			return consoleAlerts;
		}

		/// <summary>
		/// Returns an empty string, not null, when no alert has this id. The description is loaded
		/// before the session closes so the caller can read it.
		/// </summary>
		public string GetAlertDescription(int id)
		{
            string result = string.Empty;

			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
                ConsoleAlert alert = session.Get<ConsoleAlert>(id);

                if (alert != null)
                {
                    NHibernate.NHibernateUtil.Initialize(alert.Description);
                    result = alert.Description;
                }
            }

			return result;
		}

		/// <summary>
		/// Deletes the listed IDs with raw SQL, passing each id as a trimmed string in the
		/// parameter list. Any failure, including a null list, is logged and reported as false
		/// instead of being thrown.
		/// </summary>
		public bool CLearEasyAdminAlerts(List<int> IDList)
		{
			bool success = false;
			try
			{
				using (var session = SessionProducer.Instance.OpenSession(CustomerName))
				{
					using (var transaction = session.BeginTransaction())
					{
						var query = session.CreateSQLQuery("delete from " + Tables.JALDEREN_EASYADMIN_ALERTS + " where ID in (:idlist)");
						string[] IDListArray = new string[IDList.Count];
						int counter = 0;
						foreach (int id in IDList)
						{
							IDListArray[counter] = id.ToString().Trim();
							counter++;
						}
						query.SetParameterList("idlist", IDListArray);
						query.ExecuteUpdate();
						transaction.Commit();
						success = true;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to clear EasyAdmin Alerts ", ex);
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Raw SQL removes every row in the alerts table, system alerts included, in one statement
		/// without loading entities.
		/// </summary>
		public void DeleteAll()
		{
			using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					var query = session.CreateSQLQuery("Delete from " + Tables.JALDEREN_EASYADMIN_ALERTS);
					query.ExecuteUpdate();
					transaction.Commit();
				}
			}
		}

		public void DeleteOlderThan(DateTime date)
		{
			using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					// The comparison is strict, so rows delivered exactly at the given date are
					// kept.
					var query = session.CreateSQLQuery("Delete from " + Tables.JALDEREN_EASYADMIN_ALERTS + " where DELIVERY_TIME_UTC < :date");
					query.SetDateTime("date", date);
					query.ExecuteUpdate();
					transaction.Commit();
				}
			}
		}

        /// <summary>
        /// Saves two fixed alerts in parallel, calling session.Save directly, so neither truncation
        /// nor the duplicate check runs.
        /// </summary>
        public void Test()
        {
            List<ConsoleAlert> t = new List<ConsoleAlert>() 
            {
                new ConsoleAlert(){ AlertTitle = "test1" , Description="desc1"},
                new ConsoleAlert(){ AlertTitle = "test2" , Description="desc2"}
            };


            // Each parallel iteration opens its own session and transaction, because an NHibernate
            // session is not meant to be shared across threads.
            Parallel.ForEach(t, alert => 
                {
                    using (var session = SessionProducer.Instance.OpenSession(CustomerName))
				    {
					    using (var transaction = session.BeginTransaction())
					    {
                            session.Save(alert);
                            transaction.Commit();
                        }
                    }
                });
        }
	}
}
