/*
 * Loads one user by identifier; system groups are included unless asked otherwise.
 */
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    public interface IUserRepository
    {
        User GetById(int userID, bool initProxies, bool alsoSystemGroups = true);
    }
}
