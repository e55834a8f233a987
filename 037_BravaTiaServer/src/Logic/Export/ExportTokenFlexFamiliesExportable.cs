/*
 * Sorts token-flex families by FamilyName once, at construction, and hands that sorted list back
 * from the explicit Export method.
 */
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain.TokenFlex;

namespace BravaTia.Server.Logic.Export
{
    public class ExportTokenFlexFamiliesExportable : IExportable<TFlexFamily>
    {
        public List<TFlexFamily> Families { get; set; }

        public ExportTokenFlexFamiliesExportable(List<TFlexFamily> families)
        {
            // The sort is stable, so equal names keep their input order; a list assigned later
            // through the setter is not sorted.
            Families = families.OrderBy(f => f.FamilyName).ToList();
        }

        List<TFlexFamily> IExportable<TFlexFamily>.Export()
        {
            return Families;
        }
    }
}
