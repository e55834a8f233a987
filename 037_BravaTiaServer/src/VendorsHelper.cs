/*
 * Rewrites vendor names to their main vendor, using a customer's main/sub mapping rows read from
 * the repository. For plain name lists each matching entry is replaced in place, and duplicates
 * remain. For totals the names are replaced first and entries that share a name are then merged.
 * The merge depends on that order, because sub-vendors only group with their main vendor after
 * renaming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.VO;

namespace BravaTia.Server
{
    public class VendorsHelper
    {
        public static void SuppressVendorsForAudit(string customerName, IList<string> vendors)
        {
            ReplaceSubVendor(vendors, GetAllAuditVendorMainSubMapping(customerName));
        }

        public static void SuppressVendorsForAudit(string customerName, IList<VendorTotals> vendors)
        {
            ReplaceSubVendor(vendors, GetAllAuditVendorMainSubMapping(customerName));
            AggregateTotalByMainVendor(vendors);
        }

        private static IList<DAL.Domain.AuditVendorMainSubMapping> GetAllAuditVendorMainSubMapping(string customerName)
        {
            return new AuditVendorMainSubMappingRepository(customerName).GetAll();
        }

        /// <summary>
        /// Replaces each group of entries that share a name with one new entry appended at the end
        /// of the list. For example, A=3 and A=4 become A=7, but A=3 and A=-99 become A=-99,
        /// because -99 in any member is kept instead of a sum.
        /// </summary>
        public static void AggregateTotalByMainVendor(IList<VendorTotals> vendors)
        {
            IEnumerable<IGrouping<string, VendorTotals>> listGroupedForDuplicate =
                vendors.GroupBy(v => v.VendorName).Where(g => g.Count() > 1);
            foreach (var dupGroup in listGroupedForDuplicate)
            {
                if (dupGroup.Count() > 1)
                {
                    VendorTotals newt = new VendorTotals()
                    {
                        VendorName = dupGroup.Key,
                        TotalNumber = dupGroup.Any(i => i.TotalNumber == -99) ? -99 : dupGroup.Sum(i => i.TotalNumber)
                    };
                    dupGroup.ToList().ForEach(i => vendors.Remove(i));
                    vendors.Add(newt);
                }
            }
        }

        /// <summary>
        /// Mappings are applied in list order with case-sensitive equality, so a chain maps A to C
        /// only when the A-to-B row comes before the B-to-C row. A null or empty mapping list
        /// leaves the vendors unchanged.
        /// </summary>
        public static void ReplaceSubVendor(IList<VendorTotals> vendors,
                                            IList<DAL.Domain.AuditVendorMainSubMapping> list)
        {
            if (list != null && list.Count > 0)
            {
                foreach (var mapping in list)
                {
                    vendors.Where(v => v.VendorName.Equals(mapping.SubVendorName)).ToList().ForEach(v => v.VendorName = mapping.MainVendorName);
                }
            }
        }

        /// <summary>
        /// Same renaming for plain names, done by index so the caller's list is changed in place.
        /// </summary>
        public static void ReplaceSubVendor(IList<string> vendors, IList<DAL.Domain.AuditVendorMainSubMapping> list)
        {
            if (list != null && list.Count > 0)
            {
                foreach (var mapping in list)
                {
                    for (int i = 0; i < vendors.Count; i++)
                    {
                        if (vendors[i].Equals(mapping.SubVendorName))
                        {
                            vendors[i] = mapping.MainVendorName;
                        }
                    }
                }
            }
        }
    }
}
