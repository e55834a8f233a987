/*
 * Domain classes for TFlex families, features, usage and vendors. Most are plain property bags.
 * TFlexUsage fills its month, year and week fields whenever UsageDate is set, using the first day
 * of the week given to its constructor. It also returns EffectiveFeature cut to 100 characters
 * when read.
 */
using System; 
using BravaTia.Shared.Public;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace BravaTia.Server.DAL.Domain.TokenFlex
{
    public class TFlexFamilyFeature 
    {
        public virtual int? ID { get; set; }
        public virtual TFlexFamily Family { get; set; }
        public virtual string FeatureName { get; set; }
        public virtual char IsPending { get; set; }
    }

    public class TFlexFamilyFeatureDefault
    {
        public virtual int? ID { get; set; }
        public virtual TFlexFamilyDefault Family { get; set; }
        public virtual string FeatureName { get; set; }
    }
    
    public class TFlexUsage 
    {
        private DateTime _usageDate;
        private string _effectiveFeature;

        /// <summary>
        /// This constructor leaves FirstDayOfWeek at its default, Sunday, which then shapes the
        /// week value computed from UsageDate.
        /// </summary>
        protected TFlexUsage() { }

        public TFlexUsage(DayOfWeek firstDayOfWeek)
        {
            FirstDayOfWeek = firstDayOfWeek;
        }
        
        public virtual int ID { get; set; }
        public virtual LicenseServer Server { get; set; }
        public virtual TFlexFamily Family { get; set; }
        /// <summary>
        /// Setting the date also fills UsageMonthOfYear, UsageYear and UsageWeekOfYear; a date in
        /// March, for example, gives month 3. Setting those three directly afterwards can make them
        /// disagree with UsageDate.
        /// </summary>
        public virtual DateTime UsageDate 
        { 
            get { return _usageDate; } 
            set 
            {
                _usageDate = value;
                UsageMonthOfYear = _usageDate.Month;
                UsageYear = _usageDate.Year;
                // FirstDayOfWeek is read here, so it must already hold the intended day. The
                // public constructor sets it before any property can be assigned.
                UsageWeekOfYear = _usageDate.StartOfWeek(FirstDayOfWeek);
            } 
        }
        /// <summary>
        /// The full text stays in the field and is cut to 100 characters only when read, so every
        /// reader of the property, including persistence, sees at most 100 characters.
        /// </summary>
        public virtual string EffectiveFeature { get { return _effectiveFeature.Truncate(100); } set { _effectiveFeature = value; } }
        public virtual LicenseInUseHS EffectiveSession { get; set; }
        public virtual User User { get; set; }
        public virtual int TokensWeight { get; set; }
        public virtual DateTime EffectiveTime { get; set; }
        public virtual int TotalSessionsDurationInSeconds { get; set; }
        /// <summary>
        /// Private and not virtual; only the public constructor assigns it, and it feeds the week
        /// value in the UsageDate setter.
        /// </summary>
        private DayOfWeek FirstDayOfWeek { get; set; }
        public virtual DateTime UsageWeekOfYear { get; set; }
        public virtual int UsageMonthOfYear { get; set; }
        public virtual int UsageYear { get; set; }
        public virtual char DoubleChargeSuspect { get; set; }
        public virtual LicenseInUseHS FirstDoubleChargeSession { get; set; }
        public virtual LicenseInUseHS SecondDoubleChargeSession { get; set; }
    }

    public class TFlexVendor 
    {
        public virtual int? ID { get; set; }
        public virtual string Vendor { get; set; }
        public virtual string Description { get; set; }
        public virtual char IsInitialized { get; set; }
        public virtual DateTime? LastInitDate { get; set; }
        public virtual int GraceTime { get; set; }
        public virtual DateTime? RecentSuccessfulComputationDateUTC { set; get; }
    }
}
