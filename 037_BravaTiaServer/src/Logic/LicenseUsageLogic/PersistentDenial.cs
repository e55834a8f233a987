/*
 * Mutable holder for one denial's user, time, workstation and error message; it has no behaviour
 * of its own and nothing in it checks the values.
 */
using System;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    class PersistentDenial
    {
        public string DenialUser
        {
            get;
            set;
        }

        public DateTime DenialTime
        {
            get;
            set;
        }

        public string WorkstationName
        {
            get;
            set;
        }

        public string ErrorMsg
        {
            get;
            set;
        }

    }
}
