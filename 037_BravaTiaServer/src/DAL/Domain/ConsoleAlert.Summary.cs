using BravaTia.Server.Enums;
using System;

namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// Alert shown in the console, tied to a license server, with its source and message type.
    /// </summary>
    public partial class ConsoleAlert
    {
    }
}
