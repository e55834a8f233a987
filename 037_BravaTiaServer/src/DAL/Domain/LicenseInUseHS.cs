/*
 * Represents one license usage session: who held a feature, from which workstation, when the
 * session started and ended, and how many licenses it took. One of three Init overloads fills an
 * instance, depending on whether the session came from logged actions, an uploader or live license
 * manager output. When the feature cannot be pinned to one license, GetPotentialListStr builds an
 * ordered list of candidate license IDs. SetPotentialLicenses then stores that list, marks the
 * feature inaccurate and flags it for resolution. ValidateBeforeClose can anonymize the user, and
 * Close removes the record through the NHibernate session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using LicenseUsageLogic = BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Server.Properties;
using BravaTia.Shared.Public;
using NHibernate;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseInUseHS : IUsage
    {
        private int? _id;
        private int? _orininal_id;
        private string _workstation;
        private DateTime _startTime;
        private int _borrowed;
        private int _numOfLicenses;
        private License _parentLicense;
        private User _user;
        private Group _group;
        private Project _project;
        private string _candidateFeatureIds;
        private UsageResolveStatus? _resolveStatus;
        private DateTime? _resolveStatusDate;

        /// <summary>
        /// The array is built from the const separator. A const is a compile-time value, so
        /// declaring it after the array does not leave the array holding null.
        /// </summary>
        private static readonly string[] _candidateFeaturesSeparators = { _candidateFeaturesSeparator };
        private const string _candidateFeaturesSeparator = ",";

        private string _password;
        /// <summary>
        /// Defaults: end time not estimated, feature accurate, start time accurate, and
        /// OutputExecutionTimeUtc stamped with the creation time. Assigning null to ResolveStatus
        /// has no effect because its setter ignores null.
        /// </summary>
        public LicenseInUseHS()
        {
            EndTimeEstimated = '0';
            OutputExecutionTimeUtc = DateTime.UtcNow;
            StartTimeNotAccurate = false;
            FeatureIsAccurate = '1';
            ResolveStatus = null;
        }

        public virtual int? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual int? OriginalID
        {
            get { return _orininal_id; }
            set { _orininal_id = value; }
        }

        public virtual License ParentLicense
        {
            get { return _parentLicense; }
            set { _parentLicense = value; }
        }

        public virtual User LicenseUser
        {
            get { return _user; }
            set { _user = value; }
        }

        /// <summary>
        /// Returns an empty string rather than null when no user is attached.
        /// </summary>
        public virtual string UserName
        {
            get { return _user != null ? _user.UserName : ""; }
        }

        public virtual Group LicenseGroup
        {
            get { return _group; }
            set { _group = value; }
        }

        public virtual Project LicenseProject
        {
            get { return _project; }
            set { _project = value; }
        }

        /// <summary>
        /// Lowercases names on assignment, so every later read and comparison sees the lowercase
        /// form; null stays null.
        /// </summary>
        public virtual string Workstation
        {
            get { return _workstation; }
            set { _workstation = value?.ToLower(); }
        }

        public virtual DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        public virtual DateTime? EndTime { get; set; }

        public virtual int Borrowed
        {
            get { return _borrowed; }
            set { _borrowed = value; }
        }

        public virtual int NumOfLicenses
        {
            get { return _numOfLicenses; }
            set { _numOfLicenses = value; }
        }

        public virtual string IP { get; set; }
        public virtual char EndTimeEstimated { get; set; }
        public virtual string HostID { get; set; }
        public virtual double? IdleTime { get; set; }
        public virtual HistoricSessionCreationSource CreationSource { get; set; }
        public virtual char FeatureIsAccurate { get; set; }
        public virtual string CandidateFeatures
        {
            get { return _candidateFeatureIds; }
            set { _candidateFeatureIds = value; }
        }

        /// <summary>
        /// Parses the comma list on every read and returns a fresh list, so changes made to the
        /// returned list are not stored; assign the property to keep them. For example, "12,,7"
        /// yields [12, 7], and any non-numeric entry makes int.Parse throw. Assigning null is
        /// ignored, while assigning an empty list stores an empty string.
        /// </summary>
        public virtual List<int> CandidateFeatureIds
        {
            get
            {
                if (string.IsNullOrEmpty(_candidateFeatureIds))
                    return new List<int>();

                return _candidateFeatureIds.Split(_candidateFeaturesSeparators, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            }
            set
            {
                if (value != null)
                {
                    _candidateFeatureIds = string.Join(_candidateFeaturesSeparator, value);
                }
            }
        }

        /// <summary>
        /// Null and Unknown are ignored, so this setter can never clear a status once one is set.
        /// Every accepted value stamps ResolveStatusDate with the current UTC time, even when it
        /// equals the old status.
        /// </summary>
        public virtual UsageResolveStatus? ResolveStatus
        {
            set
            {
                if (value != null && value != UsageResolveStatus.Unknown)
                {
                    _resolveStatusDate = DateTime.UtcNow;
                    _resolveStatus = value;
                }

            }
            get { return _resolveStatus; }
        }

        /// <summary>
        /// Read-only; it changes only through the ResolveStatus setter.
        /// </summary>
        public virtual DateTime? ResolveStatusDate
        {
            get { return _resolveStatusDate; }
        }

        public virtual int Handle { get; set; }
        public virtual DateTime? EndTimeExecutionDateUTC { get; set; }
        public virtual DateTime? LogUpdateTimeStart { get; set; }
        public virtual DateTime? LogUpdateTimeEnd { get; set; }
        public virtual DateTime OutputExecutionTimeUtc { get; set; }
        public virtual IList<ProjectUsage> UsedProjects { get; set; }
        /// <summary>
        /// Applies Truncate to the incoming value when it is set, whereas License applies it when a
        /// value is read.
        /// </summary>
        public virtual string Password
        {
            get { return _password; }
            set { _password = value.Truncate(100); }
        }

        public virtual DateTime LmStartTime { get; set; }
        public virtual int LingerTime { get; set; }

        public virtual DateTime? RecentProjectSelectTime { get; set; }
        public virtual string ServerName { get; set; }
        public virtual int? ServerPort { get; set; }
        public virtual DateTime? EndTimeCandidate { get; set; }
        public virtual string GroupByValue { get; set; }
        public virtual double? CurrentIdleTime { get; set; }
        public virtual bool StartTimeNotAccurate { get; set; }
        public virtual string LicenseVersion { get; set; }

        /// <summary>
        /// Fills the session from one rebuilt from logged actions, taking its end time, end-time
        /// execution date and creation source. LicenseUser is a new User built from the name alone,
        /// not a stored instance.
        /// </summary>
        public virtual void Init(LicenseUsageLogic.ActionsUsageSession sessionFromActions)
        {
            Workstation = sessionFromActions.WorkstationName;
            StartTime = sessionFromActions.StartTime;
            LmStartTime = sessionFromActions.StartTime;
            LicenseUser = new User(sessionFromActions.UserName, EntityCreationSource.LicenseUsage);
            NumOfLicenses = sessionFromActions.NumOfLicenses;
            FeatureIsAccurate = sessionFromActions.FeatureIsAccurate;

            EndTime = sessionFromActions.EndTime;
            EndTimeExecutionDateUTC = sessionFromActions.EndTimeExecutionDate;
            CreationSource = sessionFromActions.CreationSource;
        }

        /// <summary>
        /// Follows the actions path for uploaded sessions, except that the feature is always marked
        /// accurate, the upload date serves as EndTimeExecutionDateUTC, and CreationSource is
        /// always API.
        /// </summary>
        public virtual void Init(LicenseUsageLogic.UploaderUsageSession sessionFromUploader)
        {
            Workstation = sessionFromUploader.WorkstationName;
            StartTime = sessionFromUploader.StartTime;
            LmStartTime = sessionFromUploader.StartTime;
            LicenseUser = new User(sessionFromUploader.UserName, EntityCreationSource.LicenseUsage);
            NumOfLicenses = sessionFromUploader.NumOfLicenses;
            FeatureIsAccurate = '1';

            EndTime = sessionFromUploader.EndTime;
            EndTimeExecutionDateUTC = sessionFromUploader.UploadingDateUtc;

            CreationSource = HistoricSessionCreationSource.API;
        }

        /// <summary>
        /// Fills the session from live license manager output, removing milliseconds from the start
        /// time; for example, 10:15:30.250 becomes 10:15:30.000. EndTime, FeatureIsAccurate and
        /// CreationSource are not set here, so they keep their constructor or earlier values.
        /// </summary>
        public virtual void Init(LicenseManager.Plugin.Common.ILicenseInUse licInUseInOutput)
        {
            Workstation = licInUseInOutput.WorkstationName;
            StartTime = licInUseInOutput.LmStartTime.AddMilliseconds(-licInUseInOutput.LmStartTime.Millisecond);
            LmStartTime = licInUseInOutput.LmStartTime.AddMilliseconds(-licInUseInOutput.LmStartTime.Millisecond);
            LicenseUser = new User(licInUseInOutput.LicenseUser.UserName, EntityCreationSource.LicenseUsage);
            GroupByValue = licInUseInOutput.GroupByValue;
            HostID = licInUseInOutput.HostID;
            IP = licInUseInOutput.IP;
            Borrowed = licInUseInOutput.Borrowed;
            LicenseVersion = licInUseInOutput.LicenseVersion;
            LingerTime = licInUseInOutput.LingerTime;
            Password = licInUseInOutput.Password;
            ServerName = licInUseInOutput.ServerName;
            ServerPort = licInUseInOutput.ServerPort;
            StartTimeNotAccurate = licInUseInOutput.StartTimeNotAccurate;
            NumOfLicenses = licInUseInOutput.NumOfLicenses;
            Handle = licInUseInOutput.Handle;
        }


        /// <summary>
        /// Closing deletes this usage row through the given session.
        /// </summary>
        protected internal virtual void Close(DateTime? endTimeUtc, ISession session)
        {
            session.Delete(this);
        }

        /// <summary>
        /// Returns a list only when there is more than one candidate; null, empty or single-item
        /// input gives an empty string. IDs are ordered by SortOrder with null counted as 100. For
        /// example, ID 4 (sort 2), ID 9 (no sort) and ID 6 (sort 1) give "6,4,9". OrderBy is
        /// stable, so ties keep their input order.
        /// </summary>
        internal static string GetPotentialListStr(IList<License> potentialLics)
        {
            return (potentialLics != null && potentialLics.Count > 1)
                ? string.Join(",", potentialLics.OrderBy(l => l.SortOrder ?? 100).Select(l => l.ID))
                : string.Empty;
        }

        /// <summary>
        /// A non-empty list marks the feature inaccurate, stores the candidates and sets
        /// NeedsToBeResolved, which also stamps the resolve date. An empty or null list marks the
        /// feature accurate and clears the candidates but leaves ResolveStatus unchanged, because
        /// its setter cannot clear it.
        /// </summary>
        protected internal virtual void SetPotentialLicenses(string potentialLicenses)
        {
            if (!string.IsNullOrEmpty(potentialLicenses))
            {
                FeatureIsAccurate = '0';
                CandidateFeatures = potentialLicenses;
                ResolveStatus = UsageResolveStatus.NeedsToBeResolved;
            }
            else
            {
                FeatureIsAccurate = '1';
                CandidateFeatures = null;
            }
        }

        /// <summary>
        /// When the caller's privacy mode or the enforce_german_privacy_laws setting is on, the
        /// real user is replaced with a placeholder User(0, "GeneralUser").
        /// </summary>
        protected internal virtual void ValidateBeforeClose(bool userPrivacyMode)
        {
            if (userPrivacyMode || Settings.Default.enforce_german_privacy_laws)
            {
                LicenseUser = new User(0, "GeneralUser");
            }
        }

        /// <summary>
        /// The IsInitialized check keeps ToString from forcing a lazy load of the user proxy. Any
        /// exception while building the rest returns the text gathered so far, which always starts
        /// with the ID.
        /// </summary>
        public override string ToString()
        {
            var result = $"LicInUse ID:{ID} ";

            try
            {
                result += $"Start time (utc):{StartTime.ToString("G")} UserName:{(NHibernateUtil.IsInitialized(LicenseUser) ? LicenseUser.UserName : "<Not Initialized>")} Workstation:{Workstation} Feature:[{ParentLicense}]";
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
