/*
 * Models a monitored license server as a persisted entity with its LMHost list. It translates
 * between that entity and the request and transfer objects the server exchanges. Construction runs
 * Init first, so the flags, an empty host list and the license expiry default exist before any
 * request values are copied in. UpdateFromRequest merges an edit into an existing entity,
 * reconciles hosts by ID, and reports the state transitions through
 * LicenseServerConfigurationChanges. IsChanged only answers whether a request differs. Flags are
 * characters '0' and '1', and Enabled uses '0' for disabled and '2' for deleted.
 */
using BravaTia.Server.VO;
using NHibernate;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseServer
    {
        /// <summary>
        /// MarkDeleted appends this marker to the description, after the server ID.
        /// </summary>
        public static readonly string DELETED_SERVER_POSTFIX = "_**Deleted**";
        //properties
        public virtual int ID { get; set; }
        public virtual string Description { get; set; }

        private string _timeZone = null;
        /// <summary>
        /// Stored trimmed; assigning null keeps null.
        /// </summary>
        public virtual string TimeZone { get { return _timeZone; } set { _timeZone = value?.Trim(); } }
        public virtual LicenseManagerStatus Status { get; set; }
        public virtual string StatusDescription { get; set; }
        public virtual DateTime? StatusDateUTC { get; set; }
        public virtual char Enabled { get; set; }
        public virtual int SampleRate { get; set; }
        public virtual char IsTriad { get; set; }
        public virtual string ClusterName { get; set; }
        public virtual string LmType { get; set; }
        public virtual IList<LMHost> LMHosts { get; set; }
        public virtual char HasLicenseFile { get; set; }
        public virtual string VendorName { get; set; }
        public virtual DateTime? LicensesValidUntil { get; set; }
        public virtual char ServerSideSampling { get; set; }
        public virtual DateTime InsertDateUTC { get; set; }
        public virtual DateTime? RecentSuccessfulQueryDateUTC { get; set; }
        public virtual char ShowAllocations { get; set; }
        public virtual char ConfigurationIsDirty { get; set; }
        public virtual char RelatedServersExist { get; set; }
        public virtual DateTime? MaxFullLogTime { get; set; }
        public virtual char IsTokenEnabled { get; set; }

        /// <summary>
        /// Init must run so that LMHosts is a list rather than null before anything adds hosts.
        /// </summary>
        public LicenseServer()
        {
            Init();
        }

        /// <summary>
        /// Copies every request field onto a fresh entity, used only by the request constructor
        /// after Init. A non-numeric request ID becomes -1, so "12" gives 12 and "" gives -1.
        /// </summary>
        private void UpdateLServerFromRequest(LicenseServerRequest request)
        {
            ClusterName = request.ClusterName;
            Description = request.Description;
            Enabled = request.Enabled;
            int outId;
            bool isNumeric = int.TryParse(request.ID, out outId);
            if (isNumeric)
                ID = outId;
            else
                ID = -1;
            TimeZone = request.TimeZone;
            SampleRate = request.SampleRate;
            IsTriad = request.IsTriad;
            LmType = request.LmType;
            HasLicenseFile = request.HasLicenseFile;
            ServerSideSampling = request.ServerSideSampling;
            RelatedServersExist = request.RelatedServersExist;
            ShowAllocations = request.ShowAlocations;
            VendorName = request.VendorName;
            IsTokenEnabled = request.IsTokenEnabled;

            // Hosts are appended to the list Init created, and each new LMHost is pointed back at
            // this server so the relationship is set from both sides.
            foreach (var h in request.LMHosts)
            {
                LMHost lh = new LMHost(h);
                lh.LicServer = this;
                LMHosts.Add(lh);
            }
        }

        /// <summary>
        /// Order matters: Init sets defaults first, and the copy then overwrites every field the
        /// request supplies.
        /// </summary>
        public LicenseServer(LicenseServerRequest request)
        {
            Init();
            UpdateLServerFromRequest(request);
        }

        /// <summary>
        /// ServerSideSampling starts on ('1'). The other flags start off ('0'), and licenses
        /// default to the permanent expiration date.
        /// </summary>
        private void Init()
        {
            ServerSideSampling = '1';
            HasLicenseFile = '0';
            ConfigurationIsDirty = '0';
            RelatedServersExist = '0';
            ShowAllocations = '0';
            IsTokenEnabled = '0';
            LMHosts = new List<LMHost>();
            LicensesValidUntil = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
        }

        /// <summary>
        /// Builds a new LicenseServerBase on every read. Hosts are copied into new LMHost objects
        /// carrying only ID, Hostname, Port and LoginPassword. Editing the result therefore leaves
        /// this entity's host list untouched.
        /// </summary>
        public virtual LicenseServerBase ServerBase
        {
            get
            {
                LicenseServerBase lsb = new LicenseServerBase();
                lsb.ID = ID;
                lsb.Description = Description;
                lsb.Enabled = Enabled;
                lsb.HasLicenseFile = HasLicenseFile;
                lsb.IsTriad = IsTriad;
                lsb.ClusterName = ClusterName;
                lsb.VendorName = VendorName;
                lsb.LicenseManagerType = LmType;
                lsb.SampleRate = SampleRate;
                lsb.ServerSideSampling = ServerSideSampling;
                lsb.ConfigurationIsDirty = ConfigurationIsDirty;
                lsb.RelatedServersExist = RelatedServersExist;
                lsb.IsTokenEnabled = IsTokenEnabled;
                lsb.StatusDescription = StatusDescription;
                lsb.TimeZone = TimeZone;
                lsb.ShowAllocations = ShowAllocations;
                lsb.LMHosts = new List<LMHostBase>();
                foreach (LMHost h in LMHosts)
                {
                    LMHost hb = new LMHost();
                    hb.ID = h.ID;
                    hb.Hostname = h.Hostname;
                    hb.Port = h.Port;
                    hb.LoginPassword = h.LoginPassword;
                    lsb.LMHosts.Add(hb);
                }
                return lsb;
            }
        }

        /// <summary>
        /// Applies an edit request and returns which state transitions it caused. A flag is raised
        /// only when the value actually changes. For example, Enabled '1' to '0' sets the disable
        /// flag, while '0' to '0' sets nothing.
        /// </summary>
        public virtual LicenseServerConfigurationChanges UpdateFromRequest(LicenseServerRequest reqServer)
        {
            bool changedToDisable = false;
            bool changedToDeleted = false;
            bool changedToReadLicenseFile = false;
            bool changedNotToReadLicenseFile = false;
            bool enableTokens = false;

            // Compared before Enabled is overwritten below, so the old value is the one tested.
            if (Enabled != reqServer.Enabled)
            {
                // server has been changed to: Disabled/Deleted.
                if (reqServer.Enabled == '0')
                {
                    changedToDisable = true;
                }
                else if (reqServer.Enabled == '2')
                {
                    changedToDeleted = true;
                }
            }

            Enabled = reqServer.Enabled;

            // When the request deletes the server ('2'), only Enabled is updated and all other
            // fields and hosts stay as they were.
            if (reqServer.Enabled != '2')
            {
                Description = reqServer.Description;
                TimeZone = reqServer.TimeZone;
                SampleRate = reqServer.SampleRate;
                IsTriad = reqServer.IsTriad;
                LmType = reqServer.LmType;

                if (HasLicenseFile != reqServer.HasLicenseFile)
                {
                    if (reqServer.HasLicenseFile == '1')
                    {
                        changedToReadLicenseFile = true;
                    }
                    else if (reqServer.HasLicenseFile == '0')
                    {
                        changedNotToReadLicenseFile = true;
                    }
                }
                HasLicenseFile = reqServer.HasLicenseFile;
                ServerSideSampling = reqServer.ServerSideSampling;
                RelatedServersExist = reqServer.RelatedServersExist;
                ClusterName = reqServer.ClusterName;
                ShowAllocations = reqServer.ShowAlocations;
                VendorName = reqServer.VendorName;
                
                // Only a switch to '1' reports tokens as newly enabled; switching them off reports
                // false.
                if (IsTokenEnabled != reqServer.IsTokenEnabled)
                {
                    enableTokens = reqServer.IsTokenEnabled == '1';
                }
                IsTokenEnabled = reqServer.IsTokenEnabled;

                // REMOVING 
                List<LMHost> toRemove = LMHosts.Where(h => !reqServer.LMHosts.Any(h2 => h2.ID == h.ID)).ToList();
                foreach (LMHost h in toRemove)
                    LMHosts.Remove(h);


                // UPSERT
                foreach (LicenseServerRequest.LMHostRequest reqHost in reqServer.LMHosts)
                {
                    // Only a positive ID is looked up; zero or negative IDs, or positive IDs not
                    // found, create a new host linked to this server. SingleOrDefault throws if
                    // two existing hosts share the ID.
                    LMHost h = reqHost.ID > 0 ? LMHosts.Where(h2 => h2.ID == reqHost.ID).SingleOrDefault() : null;
                    if (h == null)
                    {
                        h = new LMHost();
                        h.LicServer = this;
                        LMHosts.Add(h);
                    }

                    h.updateFromRequest(reqHost);
                }
            }
            // Argument order is deleted then disabled, matching the constructor's parameter order.
            return new LicenseServerConfigurationChanges(changedToDeleted, changedToDisable, changedToReadLicenseFile, changedNotToReadLicenseFile, enableTokens);
        }


        /// <summary>
        /// Immutable summary of what an UpdateFromRequest call changed, read by callers deciding
        /// follow-up work.
        /// </summary>
        public class LicenseServerConfigurationChanges
        {
            public bool ChangedTokensToBeEnabled { get; private set; }
            
            bool _changedToDisable;
            bool _changedToDeleted;
            bool _changedToReadLicenseFile;
            bool _changedNotToReadLicenseFile;
            
            public LicenseServerConfigurationChanges(bool deleted, bool disabled, bool startReadLicFile, bool stopReadLicFile, bool enableTokens)
            {
                _changedToDeleted = deleted;
                _changedToDisable = disabled;
                _changedToReadLicenseFile = startReadLicFile;
                _changedNotToReadLicenseFile = stopReadLicFile;
                ChangedTokensToBeEnabled = enableTokens;
            }
           

            /// <summary>
            /// True for disable, delete, or any change to license-file reading. Enabling tokens
            /// alone does not require closing licenses.
            /// </summary>
            public bool RequireCloseAllLicenses => _changedToDisable || _changedToReadLicenseFile || _changedNotToReadLicenseFile || _changedToDeleted;
        }

        public override string ToString()
        {
            return string.Format("ID: {0}, Description: [{1}], LmType: {2}, Time Zone: [{3}], Serverside sampling: {4}, Sampling rate: {5}, Reading license file: {6}", ID, Description, LmType, TimeZone, ServerSideSampling, 
                                    SampleRate, HasLicenseFile);
        }

        /// <summary>
        /// Sets the deleted state and makes the description unique per ID. For example, "Main" with
        /// ID 7 becomes "Main_7_**Deleted**".
        /// </summary>
        protected internal virtual void MarkDeleted()
        {
            Enabled = '2';
            Description = string.Format("{0}_{1}{2}", Description, ID, DELETED_SERVER_POSTFIX);
        }

        /// <summary>
        /// Returns true at the first difference found, otherwise false. Description, Enabled and
        /// the other scalar flags are compared directly, so Description, LmType and TimeZone must
        /// not be null on this entity.
        /// </summary>
        public virtual bool IsChanged(LicenseServerRequest reqServer)
        {
            if (!Description.Equals(reqServer.Description))
                return true;

            if (!Enabled.Equals(reqServer.Enabled))
                return true;

            if (!HasLicenseFile.Equals(reqServer.HasLicenseFile))
                return true;

            if (!IsTriad.Equals(reqServer.IsTriad))
                return true;

            if (!LmType.Equals(reqServer.LmType))
                return true;

            if (!ServerSideSampling.Equals(reqServer.ServerSideSampling))
                return true;

            if (!RelatedServersExist.Equals(reqServer.RelatedServersExist))
                return true;

            if (!IsTokenEnabled.Equals(reqServer.IsTokenEnabled))
                return true;

            if (!TimeZone.Equals(reqServer.TimeZone))
                return true;

            if (!ShowAllocations.Equals(reqServer.ShowAlocations))
                return true;

            if (!TimeZone.Equals(reqServer.TimeZone))
                return true;

            // Null and empty count as the same vendor, so null against "" is not a change.
            if (string.IsNullOrEmpty(VendorName) != string.IsNullOrEmpty(reqServer.VendorName) || (!string.IsNullOrEmpty(VendorName) && !VendorName.Equals(reqServer.VendorName)))
                return true;

            if (string.IsNullOrEmpty(ClusterName) != string.IsNullOrEmpty((reqServer.ClusterName)) || (!string.IsNullOrEmpty(ClusterName) && !ClusterName.Equals(reqServer.ClusterName)))
                return true;

            // Host counts are checked first, so the per-host match below only runs when both lists
            // have the same size.
            if (LMHosts.Count != reqServer.LMHosts.Count)
                return true;

            if (!SampleRate.Equals(reqServer.SampleRate))
                return true;

            // Each stored host must match exactly one request host by case-insensitive hostname,
            // port and password; host IDs are ignored. SingleOrDefault throws if two request hosts
            // match the same stored host.
            foreach (LMHost host in LMHosts)
            {
                LicenseServerRequest.LMHostRequest reqHost = reqServer.LMHosts.Where(h => h.Hostname.Equals(host.Hostname, StringComparison.OrdinalIgnoreCase)   &&               
                    h.Port == host.Port && h.LoginPassword == host.LoginPassword).SingleOrDefault();
                if (reqHost == null)
                    return true;
            }
            return false;
        }

    }
}
