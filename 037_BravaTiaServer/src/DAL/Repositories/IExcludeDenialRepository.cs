/*
 * Reads denial exclusions, either all of them or only those from enabled servers.
 */
using System.Collections.Generic;
using log4net;
using NHibernate;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    interface IExcludeDenialRepository
    {
        IList<ExcludeDenial> GetAll();
        IList<ExcludeDenial> GetFromEnabledServers();
    }
}
