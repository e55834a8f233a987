/*
 * Groups log actions into session candidates: two actions share a key when feature, vendor, user
 * name, workstation and license count all match exactly. Equals and GetHashCode agree on these
 * fields, so the key can drive a LINQ GroupBy or a dictionary.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Key for sessions: feature and vendor together with user, workstation and number of licenses.
    /// </summary>
    public class ActionSessionKey : FeatureVendorKey
    {
        private string _userName;
        private string _workstation;
        private int _numberOfLicenses;

        public string Workstation
        {
            get { return _workstation; }
        }

        public int NumberOfLicenses
        {
            get { return _numberOfLicenses; }
        }

        public string UserName
        {
            get { return _userName; }
        }

        public ActionSessionKey(OrderedLogAction action)
            : base(action)
        {
            _userName = action.LogAction.UserName;
            _workstation = action.LogAction.WorkstationName;
            // Because the license count is part of the key, an action for 2 licenses never lands
            // in the same group as one for 1 license.
            _numberOfLicenses = action.LogAction.NumOfLicenses;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is ActionSessionKey)
            {
                var other = obj as ActionSessionKey;
                return base.Equals(obj) && _userName.Equals(other.UserName) && _workstation.Equals(other.Workstation) && _numberOfLicenses.Equals(other.NumberOfLicenses);
            }

            return false;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // FNV-style mixing: start from the offset basis, then for each part multiply by
                // the prime and XOR in that part's hash; the unchecked block lets the products
                // wrap and also allows casting the out-of-range constant to int.
                int hash = (int)2166136261;
                hash = (hash * 16777619) ^ base.GetHashCode();
                hash = (hash * 16777619) ^ _userName.GetHashCode();
                hash = (hash * 16777619) ^ _workstation.GetHashCode();
                hash = (hash * 16777619) ^ _numberOfLicenses.GetHashCode();
                return hash;
            }
        }
    }
}
