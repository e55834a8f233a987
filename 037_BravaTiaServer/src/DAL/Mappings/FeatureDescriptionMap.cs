/*
 * Maps FeatureDescription lookup rows: feature, description, vendor, version and the package and
 * fixed flags, plus an optional Package reference.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
	class FeatureDescriptionMap : ClassMap<FeatureDescription>
	{
		public FeatureDescriptionMap()
		{
			Table(Tables.JALDEREN_FEATURES_DESCRIPTION_LUT);
			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_FEATURES_DES_LUT_ID");

			Map(x => x.Feature, "FEATURE");
			Map(x => x.Description, "DESCRIPTION");
			Map(x => x.Vendor, "VENDOR");
			Map(x => x.IsPackage, "IS_PACKAGE");
			Map(x => x.FeatureVersion, "FEATURE_VERSION");
			Map(x => x.IsFixed, "IS_FIXED");

			// Package is a lazy proxy loaded by a separate select; a PACKAGE_ID with no row reads
			// as null instead of throwing.
			References(x => x.Package, "PACKAGE_ID").LazyLoad(Laziness.Proxy).Fetch.Select().NotFound.Ignore().Cascade.None();
		}
	}
}
