/*
 * Checks a usage count passed in by the caller against two figures from a license-manager feature:
 * its licensed quantity and, when usage statistics are supported, its number of licenses in use.
 * Both figures are copied into int fields when the object is built, so later changes on the
 * feature object are not seen. Validate runs the level check and then the quantity check. Each
 * check sets a pass flag and a signed gap, and IsValid and GapBeyondTolerance read those results.
 */
using BravaTia.LicenseManager.Plugin.Common;
using System;
using log4net;

namespace BravaTia.Server.Logic
{
    using BravaTia.LicenseManager;
    public class AnalyzedUsageValidator
    {
        private int _computedUsage;
        private int _numberOfLicensesInUse;
        private int _quantity;
        /// <summary>
        /// When false, the level check is skipped and counts as passed.
        /// </summary>
        private bool _levelValidationRequired;
        private ILog _lmLogger;
        ILicenseManagerFeature _feature;

        public AnalyzedUsageValidator(int computedUsage, ILicenseManagerFeature feature, bool isFeatureUsageStatisticsSupported, ILog lmLogger)
        {
            this._computedUsage = computedUsage;
            this._numberOfLicensesInUse = feature.NumberOfLicensesInUse;
            this._quantity = feature.Quantity;
            this._levelValidationRequired = isFeatureUsageStatisticsSupported;
            this._feature = feature;
            this._lmLogger = lmLogger;
        }

        private bool LevelsValidated{ get; set;}
        /// <summary>
        /// Stays 0 when the level check is skipped or Validate has not run, which
        /// GapBeyondTolerance reads as within tolerance.
        /// </summary>
        private int LevelsGap { get; set; }


        private bool TotalsValidated{ get; set;}
        /// <summary>
        /// Positive when the computed usage exceeds the reported quantity, zero or negative
        /// otherwise.
        /// </summary>
        private int TotalsGap { get; set; }
        
        private void ValidateQuantity()
        {
            // A quantity of -99 passes without any comparison, and the log line in that branch
            // calls it unlimited.
            if (_quantity != -99)
            {
                TotalsGap = _computedUsage - _quantity;

                // Usage up to and including the quantity passes: usage 5 with quantity 5 gives gap
                // 0 and passes, while usage 6 gives gap 1 and fails.
                if (TotalsGap <= 0)
                {
                    _lmLogger.DebugFormat("OK. Analyzed usage {0} <= feature's quantity reported {1}. Feature: {2} Version:{3} AdditionalKey: {4}",
                                            _computedUsage, _quantity,_feature.Name, _feature.Version, _feature.AdditionalKey);
                    this.TotalsValidated = true;
                }
                else
                {
                    _lmLogger.ErrorFormat("Error. Analyzed usage {0} > feature's quantity reported {1}. Feature: {2} Version:{3} AdditionalKey: {4}",
                                            _computedUsage, _quantity, _feature.Name, _feature.Version, _feature.AdditionalKey);
                }
            }
            else
            {
                this.TotalsValidated = true;
                _lmLogger.DebugFormat("OK. Analyzed usage {0} <= UNLIMITED_FEATURE_QUANTITY", _computedUsage);
            }
        }

        private void ValidateLevel()
        {
            if (_levelValidationRequired == true)
            {
                LevelsGap = _computedUsage - _numberOfLicensesInUse;

                // Unlike the quantity check, this one demands an exact match: usage 4 against 3 in
                // use gives gap 1 and fails, and so does 2 against 3.
                if (LevelsGap == 0)
                {
                    _lmLogger.DebugFormat("OK. Analyzed usage {0} == usage level reported {1}. Feature: {2} Version:{3} AdditionalKey: {4}",
                                            _computedUsage, _numberOfLicensesInUse, _feature.Name, _feature.Version, _feature.AdditionalKey);
                    this.LevelsValidated = true;
                }
                else if (LevelsGap < 0)
                {
                    _lmLogger.ErrorFormat("Error. Analyzed usage {0} <  usage level reported {1}. Feature: {2} Version:{3} AdditionalKey: {4}",
                                            _computedUsage, _numberOfLicensesInUse, _feature.Name, _feature.Version, _feature.AdditionalKey);
                }
                else
                {
                    _lmLogger.ErrorFormat("Error. Analyzed usage {0} >  usage level reported {1}. Feature: {2} Version:{3} AdditionalKey: {4}",
                                            _computedUsage, _numberOfLicensesInUse, _feature.Name, _feature.Version, _feature.AdditionalKey);
                }
            }
            else
            {
                this.LevelsValidated = true;
            }
        }

        public bool IsValid()
        {
            // False until Validate has run, because both flags start false.
            return this.LevelsValidated && this.TotalsValidated;
        }

        public bool GapBeyondTolerance()
        {
            // A level mismatch of one either way is tolerated but any excess over quantity is not:
            // level gap -1 with totals gap 0 returns false, while level gap 2 or totals gap 1
            // returns true, so a result that fails IsValid can still be within tolerance.
            return Math.Abs(LevelsGap) > 1 || TotalsGap > 0;
        }

        /// <summary>
        /// Must be called before IsValid or GapBeyondTolerance; calling it again recomputes the
        /// gaps but never clears a flag already set to true.
        /// </summary>
        internal void Validate()
        {
            ValidateLevel();
            ValidateQuantity();
        }
    }
}
