/*
 * Maps the hourly general statistics entity to its table: one row per start hour holding user
 * count, potential and actual days and utilization, with IDs taken from the GEN_GEN_HOUR_STATS
 * native generator.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
  public class GeneralStatisticsPerHourMap : ClassMap<GeneralStatisticsPerHour>
  {
    public GeneralStatisticsPerHourMap()
    {
      Table(Tables.JALDEREN_GENERAL_HOUR_STATISTICS);
      LazyLoad();
      Id(x => x.ID).GeneratedBy.Native("GEN_GEN_HOUR_STATS").Column("ID");
      Map(x => x.StartHourUTC, "START_HOUR_UTC");
      Map(x => x.UsersCount, "USERS_COUNT");
      Map(x => x.PotentialDays, "POTENTIAL_DAYS");
      Map(x => x.ActualDays, "ACTUAL_DAYS");
      Map(x => x.Utilization, "UTILIZATION");
    }
  }
}
