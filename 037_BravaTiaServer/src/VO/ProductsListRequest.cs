/*
 * Criteria for a products list query: name prefix, servers, vendors, license types, extra keys and
 * flags. It only holds values and validates none of them.
 */
namespace BravaTia.Server.VO
{
    using BravaTia.Shared.Public.Enums;
    using System.Collections.Generic;

    public class ProductsListRequest
    {
        public string Prefix { get; set; }
        public IList<string> Servers { get; set; }
        public IList<string> Vendors { get; set; }
        public bool IncludeObsolete { get; set; }
        public List<LicenseTypes> LicenseTypes { get; set; }
        public List<string> AdditionalKey { get; set; }
        public bool GetNamesOnly { get; set; }
        public bool GetNNUOnly { get; set; }
    }
}
