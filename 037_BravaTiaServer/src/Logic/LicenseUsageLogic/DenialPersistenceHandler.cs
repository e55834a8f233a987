/*
 * Adapts a recorded completion denial to the UsagePersistenceHandler base class. It supplies the
 * workstation, the user name and a LogFile creation source from the stored item.
 * CreatePersistenceObject resolves the denial user through the base class's HandleUser, then
 * builds a Denial entity from the item, the denials host, that user and the license server.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
	class DenialPersistenceHandler : UsagePersistenceHandler
	{
		private CompletionDenial _item;
		private LMHost _denialsHost;
		private LicenseServer _licenseServer;

		public DenialPersistenceHandler(string customerName, ILog lmlogger, CompletionDenial item, LMHost denialsHost, LicenseServer licSrv) :
			base(customerName, lmlogger)
		{
			_item = item;
			_denialsHost = denialsHost;
			_licenseServer = licSrv;
		}

		protected override string GetWorkstation()
		{
			return _item.WorkstationName;
		}

		protected override Enums.HistoricSessionCreationSource GetCreationSource()
		{
			return Enums.HistoricSessionCreationSource.LogFile;
		}

		protected override string GetUserName()
		{
			return _item.DenialUser;
		}

		public Denial CreatePersistenceObject(ISession dbSession)
		{
			// The ISession argument is not used here. The user comes only from the base class's
			// HandleUser.
			var user = HandleUser(_item.DenialUser);

			return new Denial(_item, _denialsHost, user, _licenseServer);
		}
	}
}
