/*
 * An alert rule with severity, frequency, timestamps, and the conditions and destinations that
 * belong to it.
 */
using System;
using System.Collections.Generic;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Domain
{
    public class AlertRule
    {
        #region [ Properties ]
        private string _name;
        public virtual int ID { get; set; }
        public virtual string Name
        {
            get { return _name; }
            // The name is passed through Truncate(100) when assigned, so the getter returns the
            // already shortened value; LicenseDupGroup does the opposite and truncates on read.
            set { _name = value.Truncate(100); }
        }
        public virtual char Enabled { get; set; }
        public virtual AlertSeverity Severity { get; set; }
        public virtual string Frequency { get; set; }
        public virtual char CustomFrequency { get; set; }
        public virtual DateTime? LastUpdateTime { get; set; }
        public virtual DateTime? LastCheckTime { get; set; }
        public virtual IList<AlertRuleCondition> Conditions { get; set; }
        public virtual IList<AlertRuleDestination> Destinations { get; set; }
        #endregion [ Properties ]
    }
}
