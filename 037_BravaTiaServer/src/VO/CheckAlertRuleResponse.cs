/*
 * Outcome of checking an alert rule. Unlike the condition response, Result is nullable, so it can
 * be neither true nor false.
 */
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO
{
    public class CheckAlertRuleResponse
    {
        public bool? Result { get; set; }
        
        public string Description { get; set; }

        public System.Collections.Generic.IList<AlertAffectingUsersMessage> AffectingUsersAndMessages { get; set; }

        public System.Collections.Generic.List<LicenseServerDC> InvolvedServers { get; set; }

        
    }
}
