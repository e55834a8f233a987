/*
 * Holds license usage for one time span: From and To bound it, Level and Quantity are integers,
 * and the server, vendor, feature name and feature version say what the figures belong to.
 */
namespace BravaTia.Server.VO
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass", Justification = "Reviewed. Suppression is OK here.")]
    public class LicenseUsageResponse
    {
        private DateTime _from;
        private DateTime _to;
        private int _level;
        private int _quantity;

        /// <summary>
        /// Leaves From and To at DateTime.MinValue and Level and Quantity at zero until the
        /// properties are set.
        /// </summary>
        public LicenseUsageResponse()
        {
            // do nothing default constructor.
        }

        /// <summary>
        /// Copies the four values into the backing fields without checking that from precedes to;
        /// the string properties stay null until set.
        /// </summary>
        public LicenseUsageResponse(DateTime from, DateTime to, int level, int quantity)
        {
            this._from = from;
            this._to = to;
            this._level = level;
            this._quantity = quantity;
        }

        public DateTime From
        {
            get { return this._from; }
            set { this._from = value; }
        }

        public DateTime To
        {
            get { return this._to; }
            set { this._to = value; }
        }

        public int Level
        {
            get { return this._level; }
            set { this._level = value; }
        }

        public int Quantity
        {
            get { return this._quantity; }
            set { this._quantity = value; }
        }

        public string ServerName { get; set; }

        public string VendorName { get; set; }

        public string FeatureName { get; set; }

        public string FeatureVersion { get; set; }
    }
}
