/*
 * Models one licensed feature and combines several records of the same feature into one. A feature
 * is filled either by Analyze, which asks an ILicenseManagerFeatureAnalyzer for each field of one
 * LicenseOutput, or by the copy constructor, which sets the identifying fields and then brings
 * everything else in through Merge. Merge acts only when LicenseManagerFeatureKey judges the two
 * features equal. It then appends usage and reservations, adds the in-use counts, joins the error
 * text and type, combines the expiration entries and finally recomputes Quantity from them. An
 * expiration quantity of -99 overrides any sum, both for a single entry and for the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class LicenseManagerFeature : ILicenseManagerFeature
    {
        private string _errMessage;
        private string _featureName;
        private int _numberOfLicensesInUse;
        private string _vendor;
        private string _vendorString;
        private LicenseTypes _licenseType;
        private string _hostID;
        private string _version;
        private bool _valid;
        private string _additionalKey;
        private FeatureErrorType _errType;
        private IList<ILicenseInUse> _usage;
        private IList<ILicenseDenial> _denials;
        private IList<IExpirationDate> _expirationDates;
        private ILicenseManagerFeature _parentPackage;
        private FeatureKind _featureKind;
        /// <summary>
        /// Starts at -1. It changes only through the setter, the copy constructor or
        /// ComputeQuantity, and ComputeQuantity overwrites it only when there is at least one
        /// expiration entry.
        /// </summary>
        private int _quantity = -1;
        /// <summary>
        /// Starts with empty usage and reservation lists for Merge to append to. ExpirationDates
        /// stays null until Analyze, its setter or MergeExpirationDates fills it.
        /// </summary>
        public LicenseManagerFeature()
        {
            this.ActiveLicenses = new List<ILicenseInUse>();
            this.CurrentlyReservedLicenses = new List<IReservedLicense>();
            FeatureKind = FeatureKind.Feature;
            DupGroup = FLEXlmDupGroup.NotDefined;
        }

        /// <summary>
        /// Copies the identifying fields and Quantity first, then lets Merge add usage, in-use
        /// count, errors, reservations and expiration entries into this feature's own new lists.
        /// Later merges into the copy therefore do not grow the source's usage or reservation
        /// lists.
        /// </summary>
        public LicenseManagerFeature(LicenseManagerFeature feat)
        {
            this.ActiveLicenses = new List<ILicenseInUse>();
            this.CurrentlyReservedLicenses = new List<IReservedLicense>();
            FeatureKind = FeatureKind.Feature;
            DupGroup = FLEXlmDupGroup.NotDefined;
            _featureName = feat.Name;
            _vendor = feat.Vendor;
            _vendorString = feat.VendorString;
            _version = feat.Version;
            _licenseType = feat.LicenseType;
            _additionalKey = feat.AdditionalKey;
            _quantity = feat.Quantity;
            this.Merge(feat);
        }

        /// <summary>
        /// Overwrites name, version, license type, host id, validity, expiration dates, usage and
        /// denials with what the analyzer extracts. Vendor, additional key, Quantity and the in-use
        /// count keep their earlier values, and the usage list returned here is the one Merge later
        /// appends to.
        /// </summary>
        public void Analyze(LicenseOutput licenseOutput, ILicenseManagerFeatureAnalyzer analyzer)
        {
            _featureName = analyzer.AnalyzeFeatureName(licenseOutput);
            _version = analyzer.AnalyzeFeatureVersion(licenseOutput);
            _licenseType = analyzer.AnalyzeLicenseType(licenseOutput);
            _hostID = analyzer.AnalyzeHostID(licenseOutput);
            _valid = analyzer.AnalyzeValid(licenseOutput);
            _expirationDates = analyzer.AnalyzeFeatureExpirationDates(licenseOutput);
            _usage = analyzer.AnalyzeUsage(licenseOutput);
            _denials = analyzer.AnalyzeDenials(licenseOutput);
        }

        public IList<ILicenseInUse> ActiveLicenses
        {
            get
            {
                return _usage;
            }
            set
            {
                _usage = value;
            }
        }

        public IList<IReservedLicense> CurrentlyReservedLicenses { get; set; }

        public string AdditionalKey
        {
            get
            {
                return _additionalKey;
            }
            set
            {
                _additionalKey = value;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errMessage;
            }
            set
            {
                _errMessage = value;
            }
        }

        public IList<IExpirationDate> ExpirationDates
        {
            get
            {
                return _expirationDates;
            }
            set
            {
                _expirationDates = value;
            }
        }

        public LicenseTypes LicenseType
        {
            get
            {
                return _licenseType;
            }
            set
            {
                _licenseType = value;
            }
        }

        public string Name
        {
            get
            {
                return _featureName;
            }
            set
            {
                _featureName = value;
            }
        }

        public int NumberOfLicensesInUse
        {
            get
            {
                return _numberOfLicensesInUse;
            }
            set
            {
                _numberOfLicensesInUse = value;
            }
        }

        public FeatureKind FeatureKind
        {
            get
            {
                return _featureKind;
            }
            set
            {
                _featureKind = value;
            }
        }

        public ILicenseManagerFeature ParentPackage
        {
            get
            {
                return _parentPackage;
            }

            set
            {
                _parentPackage = value;
                // Assigning a parent turns this feature into a component; assigning null keeps the
                // current kind instead of resetting it.
                if (_parentPackage != null)
                    _featureKind = FeatureKind.Component;
            }
        }

        public int Quantity
        {
            get
            {
                return _quantity;
            }
            set
            {
                _quantity = value;
            }
        }

        public string Vendor
        {
            get
            {
                return _vendor;
            }
            set
            {
                _vendor = value;
            }
        }

        public string VendorString
        {
            get
            {
                return _vendorString;
            }
            set
            {
                _vendorString = value;
            }
        }

        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                // Keeps at most 100 characters: a 130-character version is stored as its first
                // 100, while null and shorter values are stored unchanged.
                _version = (null != value && value.Length > 100 ? value.Substring(0, 100) : value);
            }
        }

        public FLEXlmDupGroup? DupGroup { get; set; }

        public FeatureErrorType ErrorType
        {
            get
            {
                return _errType;
            }
            set
            {
                _errType = value;
            }
        }

        /// <summary>
        /// Does nothing here; a derived class can override it to react to an unsupported error for
        /// the given report date.
        /// </summary>
        public virtual void HandleUnsupportedError(DateTime reportDate)
        {

        }

        /// <summary>
        /// Runs its steps in a fixed order so that ComputeQuantity comes last and sees the
        /// expiration entries that have already been combined.
        /// </summary>
        public void Merge(ILicenseManagerFeature otherFeatureInGroup)
        {
            var key = new LicenseManagerFeatureKey();
            // When the keys differ, nothing in this feature changes and only an error naming both
            // key strings is logged.
            if (key.Equals(this, otherFeatureInGroup))
            {
                // merge active licenses
                if (otherFeatureInGroup.ActiveLicenses != null && otherFeatureInGroup.ActiveLicenses.Count > 0)
                {
                    (this._usage as List<ILicenseInUse>).AddRange(otherFeatureInGroup.ActiveLicenses);
                }

                // The in-use counts add up: 3 here and 2 in the other feature give 5.
                this.NumberOfLicensesInUse += otherFeatureInGroup.NumberOfLicensesInUse;
                this.MergeError(otherFeatureInGroup);

                (this.CurrentlyReservedLicenses as List<IReservedLicense>).AddRange(otherFeatureInGroup.CurrentlyReservedLicenses);

                this.MergeExpirationDates(otherFeatureInGroup);

                // Recomputed from the merged expiration entries, so once at least one entry exists
                // it replaces any Quantity that was copied or set earlier.
                this.ComputeQuantity();

            }
            else
            {
                PluginLogger.Instance().ErrorFormat(@"Can't merge features with different keys!. [{0} & {1}]", GetKeyString(), otherFeatureInGroup.GetKeyString());
            }

        }

        /// <summary>
        /// Adds the other feature's expiration entries to this feature's list, creating the list if
        /// it is still null. Entries that FeatureExpirationKeyComparer judges equal get their
        /// quantities combined instead of being added a second time.
        /// </summary>
        private void MergeExpirationDates(ILicenseManagerFeature otherFeatureInGroup)
        {
            if (null != otherFeatureInGroup.ExpirationDates)
            {
                foreach (var otherFeatureExp in otherFeatureInGroup.ExpirationDates)
                {
                    // Each incoming entry is copied into a new FeatureExpirationDate. Later
                    // quantity changes therefore affect only this feature's list, never the other
                    // feature's entry.
                    IExpirationDate newExp = new FeatureExpirationDate()
                    {
                        ExpirationDate = otherFeatureExp.ExpirationDate,
                        Quantity = otherFeatureExp.Quantity,
                        IssuingDate = otherFeatureExp.IssuingDate,
                        SN = otherFeatureExp.SN
                    };
                    var key = new FeatureExpirationKeyComparer();
                    if (this.ExpirationDates == null)
                        this.ExpirationDates = new List<IExpirationDate>();
                    if (this.ExpirationDates.Contains(newExp, key))
                    {
                        // Single expects exactly one existing entry with the same key and throws
                        // if several match.
                        IExpirationDate p = this.ExpirationDates.Where(ex => key.Equals(ex, newExp)).Single();
                        // The value -99 wins over any number: 5 combined with -99 gives -99, while
                        // 5 combined with 3 gives 8.
                        if (p.Quantity == -99 || newExp.Quantity == -99)
                        {
                            p.Quantity = -99;
                        }
                        else
                        {
                            p.Quantity += newExp.Quantity;
                        }
                    }
                    else
                    {
                        this.ExpirationDates.Add(newExp);
                    }
                }
            }
            else
            {
                // A null list on the other feature is only logged; this feature's dates stay as
                // they were.
                PluginLogger.Instance().WarnFormat("ExpirationDates is null for:{0}", otherFeatureInGroup.GetKeyString());
            }
        }

        /// <summary>
        /// Joins the messages with ", ": "A" then "B" gives "A, B", or just "B" when this feature
        /// had no message. A Warning from the other feature always replaces the current type. Any
        /// other error type is taken only while this feature still has NoError, so an earlier
        /// non-warning error is otherwise kept.
        /// </summary>
        private void MergeError(ILicenseManagerFeature otherFeatureInGroup)
        {
            // Nothing happens when the other feature has neither a message nor an error type.
            if (!string.IsNullOrEmpty(otherFeatureInGroup.ErrorMessage) || (otherFeatureInGroup.ErrorType != FeatureErrorType.NoError))
            {
                this._errMessage = string.Format("{0}{1}{2}", this._errMessage, string.IsNullOrEmpty(this._errMessage) ? "" : ", ", otherFeatureInGroup.ErrorMessage);

                if (otherFeatureInGroup.ErrorType == FeatureErrorType.Warning)
                {
                    this.ErrorType = otherFeatureInGroup.ErrorType;
                }
                else
                {
                    if ((this.ErrorType == FeatureErrorType.NoError) && (otherFeatureInGroup.ErrorType != FeatureErrorType.NoError))
                    {
                        this.ErrorType = otherFeatureInGroup.ErrorType;
                    }
                }
            }
        }

        public string ProductName { get; set; }

        public bool RequiresActiveAgent { get; set; }

        /// <summary>
        /// Builds the text used to name a feature in the merge log messages.
        /// </summary>
        public string GetKeyString()
        {
            return string.Format("Name:{0}, Vendor:{1}, Version:{2}, AdditionaKey:{3}, LicenseType:{4}", Name, Vendor, Version, AdditionalKey, LicenseType);
        }

        /// <summary>
        /// Leaves Quantity untouched when there are no expiration entries. Otherwise any entry of
        /// -99 makes the total -99, and if there is none the entry quantities are summed.
        /// </summary>
        protected void ComputeQuantity()
        {
            if ((ExpirationDates != null) && (ExpirationDates.Count > 0))
            {
                if (ExpirationDates.Any(p => p.Quantity == -99))
                {
                    this._quantity = -99;
                }
                else
                {
                    // Entries of 5, 3 and 10 give 18.
                    this._quantity = ExpirationDates.Sum(p => p.Quantity);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("[Name:{0}, Vendor:{1}, Version:{2}, LicenseType:{3}, FeatureKind:{4}]",
                Name, Vendor, Version, LicenseType, FeatureKind);
        }
    }
}
