/*
 * Turns a parsed license-in-use record into user and workstation data before a session is stored.
 * Create picks a concrete handler from the creation source, then sets the customer name and logger
 * on it. HandleUser and HandleWorkstation both use the customer name for their repositories and
 * sessions, and both write to the logger. The parameterless constructor leaves these two fields
 * null, so they must be set by Create or by the two-argument constructor. HandleStart asks the
 * subclass for the user name and creation source, resolves the user, and stamps both onto the
 * record.
 */
using System;

using log4net;
using log4net.Core;

using NHibernate;
using NHibernate.Criterion;

using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Server.VO;

using static BravaTia.Server.Utils.Log4NetExtensions;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// License usage history object lifecycle used by parser
    /// </summary>
    public abstract class UsagePersistenceHandler
    {
        protected string _customerName;
        private ILog _lmLogger;

        protected UsagePersistenceHandler()
        {
        }
        protected UsagePersistenceHandler(string customerName, ILog lmLogger)
        {
            _customerName = customerName;
            _lmLogger = lmLogger;
        }

        protected abstract string GetWorkstation();
        protected abstract HistoricSessionCreationSource GetCreationSource();
        protected abstract string GetUserName();

        public static UsagePersistenceHandler Create(
            HistoricSessionCreationSource creationSource,
            LicenseInUseHS usageObject,
            string customerName, 
            ILog lmLogger)
        {
            UsagePersistenceHandler result = null;
            // Only LicenseOutput, LogFile and API produce a handler; the other listed sources
            // leave result null.
            switch (creationSource)
            {
                case HistoricSessionCreationSource.LicenseOutput:
                    result = new OutputUsagePersistenceHandler(usageObject);
                    break;
                case HistoricSessionCreationSource.LogFile:
                    result = new ActionUsagePersistenceHandler(usageObject);
                    break;
                case HistoricSessionCreationSource.API:
                    result = new UploaderUsagePersistenceHandler(usageObject);
                    break;
                case HistoricSessionCreationSource.Unknown:
                    break;
                case HistoricSessionCreationSource.OldVersion:
                    break;
                case HistoricSessionCreationSource.LicenseOutputProjectSplit:
                    break;
                case HistoricSessionCreationSource.LicenseOutputObsoleteLic:
                    break;
            }
            // Both fields are assigned here rather than passed to the subclass constructors, so
            // each handler created above still gets the customer and the logger.
            result._customerName = customerName;
            result._lmLogger = lmLogger;


            return result;
        }

        protected User HandleUser(string userName)
        {
            _lmLogger.DebugFormatEx($"HandleUser: {userName}");

            User user;

            // The session is opened only to build this customer's user header cache. A name
            // missing from the cache yields a new User marked as created by license usage, and it
            // returns early without the enable check below.
            using (var session = DAL.Repositories.SessionProducer.Instance.OpenSession(_customerName))
            {
                var cache = UserHeaderCache.Create(session, _customerName);
                UserHeader userFromCache = cache.Get(userName);

                if (userFromCache == null)
                {
                    user = new User(userName, EntityCreationSource.LicenseUsage);
                    user.Add(_customerName);

                    return user;
                }

                // A cache hit is copied into a new User that carries only the id, name, validity
                // flag and default group and project. The group and project objects are built from
                // their ids alone.
                user = new User()
                {
                    ID = userFromCache.ID,
                    UserName = userFromCache.UserName,
                    IsValid = userFromCache.IsValid,
                    DefaultGroup = userFromCache.DefaultGroupId == null ? null : new Group(userFromCache.DefaultGroupId.Value),
                    DefaultProject = userFromCache.DefaultProjectId == null ? null : new Project(userFromCache.DefaultProjectId.Value)
                };
            }


            // IsValid holds the characters '0' and '1'. A disabled user who shows up in usage is
            // set to '1', saved through EnableDisableUsers, and reported as a console alert
            // stamped in UTC.
            if (user.IsValid == '0') // disabled
            {
                user.IsValid = '1';

                var usrRepo = new UserRepository(_customerName);
                var userValObject = UserVal.From(user);
                usrRepo.EnableDisableUsers(true, userValObject);


                var alert = $"Disabled user:{user.UserName} became enabled due to usage";

                var consoleAlert = new ConsoleAlert
                {
                    AlertTitle = alert,
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Severity = "Alert",
                    Source = AlertSource.DataProcessing
                };

                var consoleAlertRepo = new ConsoleAlertRepository(_customerName);
                consoleAlertRepo.Add(consoleAlert);
            }


            return user;
        }
        protected void HandleWorkstation(string workstation)
        {
            // The workstation is looked up by host name through the cached lookup. When none is
            // found, a Computer with only Hostname set is added. Nothing is returned.
            var compRepo = new ComputerRepository(_customerName);
            var computer = compRepo.GetByComputerNameCached(workstation);

            if (computer == null)
            {
                _lmLogger.Info($"Unknown Computer: {workstation}. Adding to jalderen_computers table");
                computer = new Computer { Hostname = workstation };
                compRepo.Add(computer);
            }
        }

        /// <summary>
        /// HandleUser may write to the database and add an alert before the creation source is
        /// recorded.
        /// </summary>
        public void HandleStart(LicenseInUseHS licInUse, ISession session)
        {
            licInUse.LicenseUser = HandleUser(GetUserName());
            licInUse.CreationSource = GetCreationSource();
        }
    }
}
