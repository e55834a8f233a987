/*
 * Groups log actions by vendor only: a usage belongs to the group whenever its parent license's
 * vendor matches ignoring case, whatever the feature, user or workstation.
 */
using System;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class ActionGroupVendor : ActionGroupByKey
    {
        public ActionGroupVendor(OrderedLogAction action)
            : base(action)
        {
            _dupGroup = Shared.Public.Enums.FLEXlmDupGroup.GroupByVendor;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()} ";
        }

        public override bool IsSameDupGroup(LicenseInUseHS usage)
        {
            if (Vendor.Equals(usage.ParentLicense.Vendor, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            bool result = false;
            if (obj is ActionGroupVendor)
            {
                // Equality skips the feature name entirely, so keys for two different features
                // under vendors "v1" and "V1" are equal.
                result = (obj as ActionGroupVendor).Vendor.Equals(Vendor, StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }
    }
}
