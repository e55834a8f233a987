using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The REQ_UPDATE_FEATURE_DETAILS request: new per-feature limits and per-entity permissions of
    /// one feature (keyword) of the option file OptFileID. PerFeaturePermissions is always set; a
    /// per-entity list stays null when its container was not sent (no change) and is empty when
    /// it was sent empty (clear all). Error tells why the request could not be read.
    /// </summary>
    public class UpdateFeatureDetailsRequest
    {
        public string Error { get; set; }
        public OptionFileFeature Feature { get; set; }
        public string OldKeywordValue { get; set; }
        public int OptFileID { get; set; }
        public List<PerFeaturePermission> PerFeaturePermissions { get; set; }
        public List<PerEntityPermission> PerUserPermissions { get; set; }
        public List<PerEntityPermission> PerGroupPermissions { get; set; }
        public List<PerEntityPermission> PerHostPermissions { get; set; }
        public List<PerEntityPermission> PerHostGroupPermissions { get; set; }
        public List<PerEntityPermission> PerIPPermissions { get; set; }
    }
}
