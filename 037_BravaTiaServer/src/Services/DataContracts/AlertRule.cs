/*
 * Alert rule contract that copies its fields both ways with the DAL domain AlertRule. CopyFrom
 * fills this object from a stored rule, and CopyTo writes the same fields back onto a domain rule
 * that the caller supplies.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Services.DataContracts
{
    public class AlertRule
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Enabled and CustomFrequency are single chars, not bools, and both copy methods pass them
        /// through unchanged.
        /// </summary>
        public char Enabled { get; set; }
        public AlertSeverity Severity { get; set; }
        public string Frequency { get; set; }
        public char CustomFrequency { get; set; }

        public void CopyFrom(DAL.Domain.AlertRule rule)
        {
            ID = rule.ID;
            Name = rule.Name;
            Enabled = rule.Enabled;
            Severity = rule.Severity;
            Frequency = rule.Frequency;
            CustomFrequency = rule.CustomFrequency;
        }

        public void CopyTo(DAL.Domain.AlertRule rule)
        {
            rule.ID = ID;
            rule.Name = Name;
            rule.Enabled = Enabled;
            rule.Severity = Severity;
            rule.Frequency = Frequency;
            rule.CustomFrequency = CustomFrequency;
        }
    }
}
