/*
 * Loads one group by its integer identifier.
 */
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    public interface IGroupRepository
    {
        Group GetById(int groupID);
    }
}
