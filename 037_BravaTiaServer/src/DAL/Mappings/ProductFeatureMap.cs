/*
 * Maps product-feature rows. Each row ties a feature, OrigFeature, a product, a vendor and a
 * license type together as flat columns with no references.
 */
using FluentNHibernate.Mapping;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Маппинг класса ProductFeature для NHibernate
    /// </summary>
    public class ProductFeatureMap : ClassMap<Domain.ProductFeature>
    {
        /// <summary>
        /// Инициализация маппинга класса ProductFeature для NHibernate
        /// </summary>
        public ProductFeatureMap()
        {
            Table(Tables.JALDEREN_PRODUCTS_FEATURES);
            LazyLoad();
            // Ids come from GEN_PRODUCTS_FEATURES_ID under native generation, which leaves the
            // strategy to the database dialect.
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_PRODUCTS_FEATURES_ID");

            Map(x => x.Feature, "FEATURE");
            Map(x => x.Product, "PRODUCT");
            Map(x => x.Vendor, "VENDOR");
            Map(x => x.OrigFeature, "ORIG_FEATURE");
            Map(x => x.LicenseType, "LICENSE_TYPE");
        }
    }
}
