/*
 * Reads project headers for one customer through RepositoryBase, using the int? ID as key, so an
 * ID counts as set only when it is non-null.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class ProjectHeaderRepository : RepositoryBase<ProjectHeader, int?>
    {
        public ProjectHeaderRepository(string customerName, ISession session = null) :
            base(customerName, project => project.ID, session)
        {
        }

        public IList<ProjectHeader> GetAllValidProjects()
        {
            // Only projects whose IsValid flag is the character '1' are returned, sorted by
            // ProjectName.
            return PerformOperation(session => session.Query<ProjectHeader>().Where(item => item.IsValid == '1').OrderBy(item => item.ProjectName).ToList());
        }

        public IList<ProjectHeader> GetUserProjects(int userId)
        {
            // A project qualifies if the user is attached directly or belongs to one of its
            // groups; the Select builds ProjectHeader inside the query, so only the listed fields
            // are read and any other ProjectHeader fields keep their defaults.
            return PerformOperation(session =>
                session.Query<Project>().Where(item => item.Users.Any(user => user.ID == userId) || item.Groups.SelectMany(group => group.Users).Any(user => user.ID == userId)).Where(item => item.IsValid == '1').OrderBy(item => item.ProjectName)
                    .Select(item => new ProjectHeader()
                    {
                        ID = item.ID,
                        ProjectName = item.ProjectName,
                        AllocatedTime = item.AllocatedTime,

                        CreatedDate = item.CreatedDate,
                        CreationSource = item.CreationSource,
                        StartDate = item.StartDate,
                        EndDate = item.EndDate,
                        PercentDone = item.PercentDone,
                        Priority = item.Priority,
                        IsValid = item.IsValid
                    }).ToList());
        }
    }
}
