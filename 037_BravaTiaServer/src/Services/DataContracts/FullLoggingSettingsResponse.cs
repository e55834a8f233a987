/*
 * Full logging settings response. It holds a general on flag with its due date, the logger config
 * file, an LDAP license flag, and a list of due dates for each LM server, where each entry is a
 * ServerFullLoggingDueDate with the server's ID and description.
 */
using BravaTia.Shared.VO;
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class FullLoggingSettingsResponse : BaseResponse
    {
        public bool IsGeneralFullLoggingOn { get; set; }
        public string LoggerConfigFile { get; set; }
        public bool IsLDAPLicensed { get; set; }
        public SlimDateTime GeneralFullLoggingDueDate { get; set; }
        public List<ServerFullLoggingDueDate> LMServersFullLoggingDueDates { get; set; }
    }

    public class ServerFullLoggingDueDate
    {
        public int ServerId { get; set; }
        public string ServerDescription { get; set; }
        public SlimDateTime DueDate { get; set; }
    }
}
