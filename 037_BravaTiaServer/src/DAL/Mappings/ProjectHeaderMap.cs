/*
 * Maps project headers: name, validity flag, UTC start and end times, creation date and source,
 * allocated time, priority and percent done.
 */
using FluentNHibernate.Mapping;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Маппинг класса ProjectHeader для NHibernate
    /// </summary>
    public class ProjectHeaderMap : ClassMap<Domain.ProjectHeader>
    {
        /// <summary>
        /// Инициализация маппинга класса ProjectHeader для NHibernate
        /// </summary>
        public ProjectHeaderMap()
        {
            Table(Tables.JALDEREN_PROJECTS);
            Id(x => x.ID)
                      .GeneratedBy
                      .Native("GEN_PROJECT_ID");

            // Property names differ from column names here. ProjectName is stored in NAME,
            // StartDate and EndDate in the UTC time columns, and CreationSource in CREATED_IN, so
            // raw SQL must use the column names.
            Map(x => x.ProjectName, "NAME");
            Map(x => x.IsValid, "IS_VALID");
            Map(x => x.StartDate, "START_TIME_UTC");
            Map(x => x.EndDate, "END_TIME_UTC");
            Map(x => x.CreatedDate, "CREATED_DATE");
            Map(x => x.CreationSource, "CREATED_IN");
            Map(x => x.AllocatedTime, "ALLOCATED_TIME");
            Map(x => x.Priority, "PRIORITY");
            Map(x => x.PercentDone, "PERCENT_DONE");
        }
    }
}
