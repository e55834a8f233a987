/*
 * Saves, changes, removes and looks up UserSettings records for one customer. Every method opens a
 * fresh session for CustomerName, and each write also opens a transaction. Lookups go by record
 * ID, by the owning user's ID or by the owning user's name.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
namespace BravaTia.Server.DAL.Repositories
{
    using log4net;
using NHibernate.Criterion;
    internal class UserSettingsRepository
    {
        #region members
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UserSettingsRepository));
        public string CustomerName;
        #endregion

        #region constructor(s)
        public UserSettingsRepository(string custName)
        {
            CustomerName = custName;
        }

        #endregion

        #region methods
        public void Add(UserSettings userSettings)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Save(userSettings);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Update attaches the given object to a fresh session and writes it under its ID.
        /// </summary>
        public void Update(UserSettings userSettings)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Update(userSettings);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Deletes the object by its ID in a fresh session and commits at once.
        /// </summary>
        public void Remove(UserSettings userSettings)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Delete(userSettings);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Get returns null when no row has this ID.
        /// </summary>
        public UserSettings GetByID(int settingsID)
        {
            UserSettings settings = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                settings = session.Get<UserSettings>(settingsID);
            }
            return settings;
        }

        /// <summary>
        /// A User carrying only the requested ID stands in for the owner, so no user row is loaded
        /// first. Null is returned when that user has no settings.
        /// </summary>
        public UserSettings GetByUserID(int userID)
        {
            UserSettings settings = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                settings = session.QueryOver<UserSettings>().Where(u => u.Owner == new User() { ID = userID }).SingleOrDefault();
            }
            return settings;
        }

        /// <summary>
        /// Joins to the owning User and returns the settings of the user whose name matches, or
        /// null if there is none.
        /// </summary>
        public UserSettings GetByUserName(string userName)
        {
            UserSettings settings = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // The user name is matched case-insensitively by equality, so '%' or '_' in userName
                // are taken literally.
                settings = session.QueryOver<UserSettings>().JoinQueryOver<User>(u => u.Owner).Where(Restrictions.Eq(Projections.Property<User>(v => v.UserName), userName).IgnoreCase()).SingleOrDefault() as UserSettings;
            }

            return settings;
        }

        #endregion
    }
}
