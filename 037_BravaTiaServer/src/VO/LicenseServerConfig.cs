/*
 * A license server request extended with an optional configuration request id, which is null when
 * not set.
 */
using System;
using Newtonsoft.Json;
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO
{
    [Serializable()]
    public class LicenseServerConfig : LicenseServerRequest
    {
        public Nullable<int> ConfigurationReuqestID { get; set; }
    }
}
