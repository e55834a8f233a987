namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// A name and vendor pair projected by a query.
    /// </summary>
    public class BTuple<TName, TVendor>
    {
        public BTuple(TName name, TVendor vendor)
        {
            Name = name;
            Vendor = vendor;
        }

        public TName Name { get; }

        public TVendor Vendor { get; }
    }
}
