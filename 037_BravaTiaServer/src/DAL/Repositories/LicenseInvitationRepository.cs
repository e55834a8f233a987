/*
 * Reads and writes license reservation (LicenseInvitation) records in one customer's database. Add
 * writes through a session the caller supplies. The other methods open their own session from
 * SessionProducer, keyed by CustomerName, and update or delete commit their changes in a
 * transaction of their own. Two methods send raw SQL: one purges reservations older than a given
 * period, and one marks reservations available when a matching active inventory license has free
 * quantity. Queries list a user's available reservations and check whether an equivalent
 * reservation already exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using SeltaNo.DbCore;

namespace BravaTia.Server.DAL.Repositories
{
	public class LicenseInvitationRepository
	{
		/// <summary>
		/// Chooses the database that every self-managed session opens against.
		/// </summary>
		public string CustomerName;

        public LicenseInvitationRepository(string custName)
		{
			CustomerName = custName;
		}

        /// <summary>
        /// Does not commit or flush; the change reaches the database only when the caller's session
        /// or transaction does.
        /// </summary>
        public void Add(ISession dbSession, LicenseInvitation invitation)
        {
            dbSession.Save(invitation);
        }

        public void Update(LicenseInvitation invitation)
		{
			using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName))
			using (var transaction = dbSession.BeginTransaction())
			{
				dbSession.Update(invitation);

				transaction.Commit();
			}
		}

		public void Remove(LicenseInvitation invitation)
		{
			using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName))
			using (var transaction = dbSession.BeginTransaction())
			{
				dbSession.Delete(invitation);

				transaction.Commit();
			}
		}

		/// <summary>
		/// A null or empty list returns without opening a session; otherwise all deletes share one
		/// transaction and commit together.
		/// </summary>
		public void Delete(IList<LicenseInvitation> invitations)
		{
			if (invitations != null && invitations.Count > 0)
			{
				using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName))
				using (var transaction = dbSession.BeginTransaction())
				{
					foreach (var invitation in invitations)
					{
						dbSession.Delete(invitation);
					}

					transaction.Commit();
				}
			}

		}

		public void DeleteOldReservations(int reservationPeriodInMinutes)
		{
			// Cutoff example: a 30-minute period at 12:00 UTC gives 11:30, and rows inserted
			// strictly before 11:30 are deleted.
			DateTime deldate = DateTime.UtcNow.Subtract(new TimeSpan(0, reservationPeriodInMinutes, 0));
			// The table name is joined into the text first, then Format inserts the provider's
			// parameter prefix; the cutoff itself goes in as a parameter.
			string strSQL = string.Format("delete from " + Tables.JALDEREN_RESERVATIONS + " where INSERT_DATE < {0}deldate", SessionProducer.Instance.ParameterChar);

			using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName))
			using (var transaction = dbSession.BeginTransaction())
			{
				var cmd = dbSession.Connection.CreateCommand();
				cmd.Connection = dbSession.Connection;
				// Enlisting the raw ADO command puts it inside the session's transaction, so the
				// Commit below also commits its delete.
				transaction.Enlist(cmd);
				var prm = cmd.CreateParameter();
				prm.ParameterName = string.Format("{0}deldate", SessionProducer.Instance.ParameterChar);
				prm.DbType = DbType.DateTime;
				prm.Value = deldate;
				cmd.Parameters.Add(prm);

				cmd.CommandText = strSQL;
				int deleteCount = cmd.ExecuteNonQuery();
                if (deleteCount > 0)
                {
                    _logger.Info(string.Format("{0} reserved licenses where deleted from DB", deleteCount.ToString()));
                }
                transaction.Commit();
			}
		}

		public void UpdateAvailableReservedLicenses()
		{
			DateTime now = DateTime.Now.ToUniversalTime();

			var updateSQL = new System.Text.StringBuilder();
			updateSQL.Append("UPDATE jalderen_reservations ");
			updateSQL.Append("SET AVAILABLE = '1', AVAILABLE_TIME_UTC=" + SessionProducer.Instance.ParameterChar + "availableTime ");
			updateSQL.Append("WHERE ID IN ");
			updateSQL.Append("(");
			updateSQL.Append("   SELECT c.ID ");
			// MySQL rejects a subquery that reads the table being updated, so there the rows are
			// read through a derived table.
			if (SessionProducer.Instance.DBType == "MySql")
				updateSQL.Append("   FROM (SELECT * FROM jalderen_reservations) as c ");
			else
				updateSQL.Append("   FROM jalderen_reservations c ");
			updateSQL.Append("     left join ");
			// B has one row per current inventory license (DATE_TO_UTC null): its key columns
			// through max(), and the sum of licenses in open usages, counted as 0 when there are
			// none.
			updateSQL.Append("       (select jalderen_license_inventory.ID LID, max(NAME) LIC_NAME, max(jalderen_license_inventory.VENDOR) VENDOR, max(jalderen_license_inventory.LICENSE_TYPE) LICENSE_TYPE, ");
			updateSQL.Append("           max(jalderen_license_inventory.ADDITIONAL_KEY) ADDITIONAL_KEY, max(QUANTITY) QUANTITY, COALESCE(SUM(NUM_OF_LICENSES),0) LIC_IN_USE, max(LICENSE_SERVER_ID) LICENSE_SERVER_ID ");
			updateSQL.Append("        from jalderen_license_inventory left join jalderen_used_licenses on jalderen_license_inventory.ID=jalderen_used_licenses.LICENSE_ID and jalderen_used_licenses.END_TIME_UTC IS NULL  ");

			updateSQL.Append("        where jalderen_license_inventory.DATE_TO_UTC is null  ");
			updateSQL.Append("        group by jalderen_license_inventory.ID) B ");
			// Rows match on server, feature, vendor and type, and two null ADDITIONAL_KEY values
			// count as equal.
			updateSQL.Append("     on c.LICENSE_SERVER_ID = B.LICENSE_SERVER_ID and c.FEATURE_NAME = B.LIC_NAME and c.VENDOR = B.VENDOR and c.LICENSE_TYPE = B.LICENSE_TYPE ");
			updateSQL.Append("        and (c.ADDITIONAL_KEY = B.ADDITIONAL_KEY or (c.ADDITIONAL_KEY is null and  B.ADDITIONAL_KEY is null)) ");
			// Example: QUANTITY 5 with 3 in use leaves 2, so the reservation becomes available;
			// with 5 in use it does not. Reservations with no matching B row have null values and
			// are left out.
			updateSQL.Append("   WHERE B.QUANTITY - B.LIC_IN_USE > 0 ");
			updateSQL.Append(")");

            // Maps each literal table name written in the SQL above to its Tables constant; the
            // builder applies the mapping on the next line.
            NameValue tuple = new NameValue
            {
                { "jalderen_reservations", Tables.JALDEREN_RESERVATIONS },
                { "jalderen_license_inventory", Tables.JALDEREN_LICENSE_INVENTORY },
                { "jalderen_used_licenses", Tables.JALDEREN_USED_LICENSES_HS },
                { "jalderen_license_servers", Tables.JALDEREN_LICENSE_SERVERS }
            };

			updateSQL.Replace(tuple);

			using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName))
			using (var transaction = dbSession.BeginTransaction())
			{
				var cmd = dbSession.Connection.CreateCommand();
				cmd.Connection = dbSession.Connection;

				transaction.Enlist(cmd);
				var prm = cmd.CreateParameter();
				prm.ParameterName = SessionProducer.Instance.ParameterChar + "availableTime";
				prm.DbType = DbType.DateTime;
				prm.Value = now;
				cmd.Parameters.Add(prm);

                cmd.CommandText = updateSQL.ToString();
				int updCount = cmd.ExecuteNonQuery();
                if (updCount > 0)
                {
                    _logger.Info(updCount.ToString() + " reserved licenses are available now");
                }
                transaction.Commit();
			}
		}

		/// <summary>
		/// Returns only reservations held by this user name with Available set to '1'; the list is
		/// filled before the session closes.
		/// </summary>
		public IList<LicenseInvitation> GetAvailableByUserName(string userName)
		{
			IList<LicenseInvitation> availLinices;
			using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName))
			using (dbSession.BeginTransaction())
			{
				availLinices = dbSession.CreateQuery(@"from LicenseInvitation l
                                         where l.ReservingUser.UserName = :username
                                           and l.Available = '1'")
										.SetString("username", userName)
										.List<LicenseInvitation>();

			}
			return availLinices;
		}

		public bool HasDuplicates(LicenseInvitation newInv)
		{
			bool bHasDuplicates = false;
			using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName, true))
			{
				// Counts reservations with the same vendor, feature, version, type and additional
				// key, held by the same user on the same server; any count above zero counts as a
				// duplicate.
				bHasDuplicates = dbSession.QueryOver<LicenseInvitation>()
					.Where(x =>
						(x.Vendor == newInv.Vendor) &&
						(x.FeatureName == newInv.FeatureName) &&
						(x.Version == newInv.Version) &&
						(x.LicenseType == newInv.LicenseType) &&
						(x.AdditionalKey == newInv.AdditionalKey))
						.Where(y => (y.ReservingUser == newInv.ReservingUser))
						.Where(z => (z.ParentServer == newInv.ParentServer))
						.RowCount() > 0;
			}
			return bHasDuplicates;
		}
        /// <summary>
        /// Reports how many rows the purge and availability updates change, and only when that
        /// number is above zero.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof (LicenseInvitationRepository));
	}
}
