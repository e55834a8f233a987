/*
 * Maps FeatureUsageRequest rows: vendor, feature, version, license type and additional key, plus
 * the requesting user and license server, both join-fetched.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings
{
	class FeatureUsageRequestMap : ClassMap<FeatureUsageRequest>
	{
		public FeatureUsageRequestMap()
		{
			Table(Tables.JALDEREN_FEATURE_USAGE_REQUEST);
			LazyLoad();

			//////////////////
			///// Id
			//////////////////
			Id(x => x.ID).GeneratedBy.Native("GEN_FEATURE_USAGE_REQUEST_ID");

			//////////////////
			///// Map
			//////////////////
			Map(x => x.VendorName, "VENDOR_NAME");
			Map(x => x.FeatureName, "FEATURE_NAME");
			Map(x => x.FeatureVersion, "FEATURE_VERSION");
			// LicenseTypes is stored as its underlying numeric value.
			Map(x => x.LicenseType, "LICENSE_TYPE").CustomType<LicenseTypes>();
			Map(x => x.AdditionalKey, "ADDITIONAL_KEY");

			//////////////////
			///// References
			//////////////////
			References(x => x.RequestUser, "USER_ID").Fetch.Join().NotFound.Exception().Cascade.None();
			// Both references throw when the referenced row is missing and never cascade saves;
			// only the server is also explicitly marked not lazy.
			References(x => x.RequestServer, "SERVER_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.False);
		}
	}
}
