/*
 * Defines a persisted routing rule that belongs to a router group, plus a small type that holds a
 * count of instructions per target host and port. The rule's time windows are stored as a JSON
 * string in TimePattern. LimitPeriods converts between that string and a list of LimitPeriod
 * objects with DataContractJsonSerializer on every get and set. Nothing is cached between calls.
 */
using System.Data;
using System.Runtime.Serialization.Json;
using System.Text;
using BravaTia.Shared.Public;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain.Router
{
    public class RouteInstruction
    {
        #region Members

        public virtual int ID { get; set; }
        public virtual RouterGroup ParentGroup { get; set; }
        [StringLength(50)]
        public virtual string ClientIPStart { get; set; }
        [StringLength(50)]
        public virtual string ClientIPEnd { get; set; }
        [StringLength(15)]
        public virtual string ListenerPort { get; set; }
        public virtual RouterListenerPortProtocol ListenerPortProtocol { get; set; }
        [StringLength(250)]
        public virtual string TargetHosts { get; set; }
        public virtual char IsDeny { get; set; }
        public virtual char IsEnabled { get; set; }
        public virtual char IsLicensed { get; set; }
        [StringLength(300)]
        public virtual string TimePattern { get; set; }
        [StringLength(50)]
        public virtual string ApplicationName { get; set; }
        [StringLength(50)]
        public virtual string EntityName { get; set; }
        #endregion
        
        /// <summary>
        /// Each get deserializes a fresh list, so editing the returned list does not change
        /// TimePattern. Assign the edited list back through the setter for the change to be stored.
        /// </summary>
        public virtual List<LimitPeriod> LimitPeriods
        {
            get
            {
                var limitPeriods = new List<LimitPeriod>();
                // A null or empty TimePattern gives an empty list, never null.
                if (!string.IsNullOrEmpty(TimePattern))
                {
                    using (var periods = new MemoryStream(Encoding.UTF8.GetBytes(TimePattern)))
                    {
                        periods.Position = 0;
                        limitPeriods = (List<LimitPeriod>)new DataContractJsonSerializer(typeof(List<LimitPeriod>)).ReadObject(periods);
                    }
                }
                return limitPeriods;
            }
            set
            {
                // Assigning null clears TimePattern, and the getter then reads it back as an empty
                // list.
                if (value != null)
                {
                    using (var periods = new MemoryStream())
                    {
                        new DataContractJsonSerializer(typeof(List<LimitPeriod>)).WriteObject(periods, value);
                        // Rewinds the stream after writing so the reader starts at the first byte
                        // of the JSON. Without this, ReadToEnd would return an empty string.
                        periods.Position = 0;
                        using (var reader = new StreamReader(periods, Encoding.UTF8))
                        {
                            TimePattern = reader.ReadToEnd();
                        }
                    }
                }
                else
                    TimePattern = null;     
            }
        }
    }

    /// <summary>
    /// Carries a target host, a target port and a number of instructions. It has no behavior of its
    /// own.
    /// </summary>
    public class RouteDestinationPortInstructionCount
    {
        [StringLength(50)]
        public virtual string TargetHost { get; set; }
        public virtual string TargetPort { get; set; }
        public virtual int NumOfInstructions { get; set; }
    }
}
