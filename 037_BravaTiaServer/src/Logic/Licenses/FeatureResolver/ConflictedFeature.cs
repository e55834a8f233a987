/*
 * Holds a feature's ID, name, license type and sort order as settable properties; ToString prints
 * all four as labeled, comma-separated pairs.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.Licenses.FeatureResolver
{
    public class ConflictedFeature
    {
        public int ID { get; set; }
        public String Name { get; set; }
        public LicenseTypes LicenseType { get; set; }
        public int SortOrder { get; set; }

        public override string ToString()
        {
            return $"ID:{ID}, Name:{Name}, LicenseType:{LicenseType}, SortOrder:{SortOrder}";
        }
    }
}
