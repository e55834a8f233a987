/*
 * Holds a pending configuration change for a license server, either new or existing, together with
 * the time it was requested. It exposes that change as the same transfer shapes a saved server
 * produces. The referenced server ID is kept apart from the request itself so a null ID can mark a
 * server not yet created. Both conversion methods read Request, so it must be set before they are
 * called.
 */
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Linq;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseServerConfigurationRequest
    {
        private LicenseServerRequest _reqServer;
        /// <summary>
        /// Null means the request targets a server that does not exist yet.
        /// </summary>
        private int? _licenseServerId = null;

        public virtual int ID { get;set; }
        
        /// <summary>
        /// Defaults to construction time so instances built without the request constructor still
        /// carry a timestamp.
        /// </summary>
        private DateTime _requestTimeUtc = DateTime.UtcNow;
        public LicenseServerConfigurationRequest() {}

        public LicenseServerConfigurationRequest(LicenseServerConfig reqServer, DateTime utcNow)
        {
            // The ID "-1" maps to null. Any other value goes through Convert.ToInt32, so it must
            // be numeric.
            _licenseServerId = reqServer.ID != "-1" ? Convert.ToInt32(reqServer.ID) : (int?) null;
            // Reuses an existing configuration request ID when the incoming config carries one;
            // otherwise ID keeps its default.
            if (reqServer.ConfigurationReuqestID != null) { ID = (int)reqServer.ConfigurationReuqestID; }
            _reqServer = reqServer;
            _requestTimeUtc = utcNow;
        }

        public virtual DateTime RequestTimeUtc 
        {
            get { return _requestTimeUtc; }
            set { _requestTimeUtc = value; }
        }

        public virtual int? LicenseServerId
        {
            get { return _licenseServerId; }
            set { _licenseServerId = value; }
        }

        public virtual LicenseServerRequest Request 
        {
            get { return _reqServer; }
            set { _reqServer = value; }
        }

        /// <summary>
        /// A missing server ID becomes -1. ConfigurationIsDirty '1' and IsModified true mark the
        /// result as an unapplied change.
        /// </summary>
        public virtual LicenseServerBase AsLicenseServerBase()
        {
            LicenseServerBase server = new LicenseServerBase();
            server.ID = LicenseServerId ?? -1;
            server.ClusterName = Request.ClusterName;
            server.VendorName = Request.VendorName;
            server.ConfigurationIsDirty = '1';
            server.Description = Request.Description;
            server.Enabled = Request.Enabled;
            server.HasLicenseFile = Request.HasLicenseFile;
            server.IsModified = true;
            server.IsTriad = Request.IsTriad;
            server.LicenseManagerType = Request.LmType;
            server.LMHosts = Request.LMHosts.Select(hr => hr.AsLMHostBase()).ToList();
            server.SampleRate = Request.SampleRate;
            server.ServerSideSampling = Request.ServerSideSampling;
            server.RelatedServersExist = Request.RelatedServersExist;
            server.IsTokenEnabled = Request.IsTokenEnabled;
            server.ShowAllocations = Request.ShowAlocations;
            server.TimeZone = Request.TimeZone;

            return server;
        }

        /// <summary>
        /// The '1' character flags become booleans, and LmType fills both LicenseType and ServerLM.
        /// Candidate and administer permission are always false.
        /// </summary>
        public virtual LicenseServerStatistics AsLicenseServerStatistics()
        {
            return new LicenseServerStatistics()
            {
                ConfigurationIsDirty = '1',
                Enable = Request.Enabled,
                HasLicenseFile = Request.HasLicenseFile == '1',
                Hosts = Request.LMHosts.Select(h => h.AsLicenseServerHostDetails()).ToList(),
                IsCandidate = false,
                LicenseType = Request.LmType,
                PermissionToAdministerServer = false,
                ServerDescription = Request.Description,
                ServerLM = Request.LmType,
                TimeZone = Request.TimeZone,
                RelatedServersExist = Request.RelatedServersExist == '1',
                IsTokenEnabled = Request.IsTokenEnabled == '1'
        };
        }
    }
}
