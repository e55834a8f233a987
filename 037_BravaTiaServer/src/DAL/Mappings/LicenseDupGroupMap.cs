/*
 * Maps a narrow view of the license inventory table. VENDOR and PACKAGE_ID are loaded but never
 * inserted or updated, so saving writes only DupGroup, its source and the license type, the first
 * two through enum custom types.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
  public class LicenseDupGroupMap : ClassMap<LicenseDupGroup>
  {
    public LicenseDupGroupMap()
    {
      Table(Tables.JALDEREN_LICENSE_INVENTORY);
      LazyLoad();

      Id(x => x.ID);
      Map(x => x.Vendor, "VENDOR").ReadOnly();
      Map(x => x.PackageID, "PACKAGE_ID").Nullable().ReadOnly();
      Map(x => x.DupGroup, "DUP_GROUP").CustomType<BravaTia.Shared.Public.Enums.FLEXlmDupGroup>().Nullable();
      Map(x => x.DupGroupSource, "DUP_GROUP_SOURCE").CustomType<BravaTia.Shared.Public.Enums.CheckoutPolicySource>().Nullable();
      Map(x => x.LicenseType, "LICENSE_TYPE");
    }
  }
}
