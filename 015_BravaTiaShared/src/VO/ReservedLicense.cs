using System;

namespace BravaTia.Shared.VO
{
	/// <summary>
	/// ReservedLicense represents Reserved feature that is reserved 
    /// for some machine on load balancer
	/// </summary>
    public class ReservedLicense
	{
        /// <summary>
        ///  Start time of the reservation in UTC
        /// </summary>
        public DateTime AvailableTimeUTC { get; set; }
        /// <summary>
        /// Feature name
        /// </summary>
        public string Feature { get; set; }
        /// <summary>
        /// Vendor daemon name
        /// </summary>
        public string Vendor { get;  set; }
	}    
}
