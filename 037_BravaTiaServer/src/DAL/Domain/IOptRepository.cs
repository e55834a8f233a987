using NHibernate;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;

namespace BravaTia.Server.DAL.Domain
{
    public interface IOptRepository
    {
        /// <summary>
        /// Insert new opt command to opt commands table 
        /// </summary>
        /// <param name="optCommand">New options command</param>
        void Add(IOptCommand optCommand);
    }
}
