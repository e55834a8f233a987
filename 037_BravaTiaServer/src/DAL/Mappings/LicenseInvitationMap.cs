/*
 * Maps license reservations: the requested feature, vendor, version, license type and additional
 * key, with an availability flag and time, plus the reserving user and the license server. Both
 * references are join-fetched, proxy-capable and never cascaded, and they throw when the
 * referenced row is missing.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
  class LicenseInvitationMap : ClassMap<LicenseInvitation>
  {
    public LicenseInvitationMap()
    {
      Table(Tables.JALDEREN_RESERVATIONS);
      LazyLoad();
      Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_RESERVATIONS_ID");

      Map(x => x.InsertDate, "INSERT_DATE");
      Map(x => x.Available, "AVAILABLE");
      Map(x => x.AvailableTimeUTC, "AVAILABLE_TIME_UTC");
      Map(x => x.FeatureName, "FEATURE_NAME");
      Map(x => x.Vendor, "VENDOR");
      Map(x => x.Version, "VERSION");
      Map(x => x.LicenseType, "LICENSE_TYPE");
      Map(x => x.AdditionalKey, "ADDITIONAL_KEY");
      References(x => x.ReservingUser, "USER_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
      References(x => x.ParentServer, "LICENSE_SERVER_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
    }
  }
}
