/*
 * Outcome of checking one alert condition: a boolean result, a description, affected users with
 * their messages, and the involved license servers.
 */
using System.Collections.Generic;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO
{
    public class CheckAlertConditionResponse
    {
        public bool Result { get; set; }

        public string Description { get; set; }

        public List<AlertAffectingUsersMessage> AffectingUsersMessages { get; set; }

        public List<LicenseServerDC> InvolvedServers { get; set; }
    }
}
