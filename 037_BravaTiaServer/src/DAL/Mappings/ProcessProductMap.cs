using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Maps a product attached to a process and, through that, to a license, with an update flag.
    /// </summary>
    class ProcessProductMap : ClassMap<Domain.ProcessProduct>
    {
        public ProcessProductMap()
        {
            Table(Tables.JALDEREN_PROCESS_PRODUCTS);
            LazyLoad();

            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_JALDEREN_PROCESS_PRODUCTS_ID");

            Map(x => x.ProductName, "PRODUCT_NAME");
            Map(x => x.UpdateFlag, "UPDATE_FLAG");          
            // The parent process is required and is loaded as a proxy until it is used. A missing
            // process row throws.
            References(x => x.ParentProcess, "PROCESS_ID")
                .NotFound
                .Exception()
                .LazyLoad(Laziness.Proxy)
                .Not.Nullable();

            // Join fetching brings the license in with the product's select. Cascade none means
            // that saving a product never saves the license.
            References(x => x.ParentLicense, "LICENSE_ID")
                .Fetch
                .Join()
                .NotFound
                .Exception()
                .LazyLoad(Laziness.Proxy)
                .Cascade
                .None();
        }
    }
}
