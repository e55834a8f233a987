/*
 * Maps the domain entities to their database tables with Fluent NHibernate, one ClassMap per
 * entity, each giving the table (named by a Tables constant), the key column and key generation,
 * and the column for each property. Most keys come from the "native" generator, which uses the
 * given sequence name when the database dialect works with sequences; the version and weekday maps
 * instead take keys set by the application. A monitored process owns its feature and
 * unreleased-product rows through PROC_ID, which the child maps write from their ParentProc
 * references. The option-file maps do not use references: they hold the option file's id as a
 * plain OPT_FILE_ID value.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using System;
using System.Linq;
using FluentNHibernate;

namespace BravaTia.Server.DAL.Mappings {
    /// <summary>
    /// Maps uptime periods of a host; each row needs a host.
    /// </summary>
    class LmUptimeMap : ClassMap<LmUptime> {
        public LmUptimeMap() {
            this.Table(Tables.JALDEREN_LM_UPTIME);
            this.LazyLoad();
            // The class is lazy-loadable, so NHibernate may hand out a proxy that loads the row
            // only when a member is first used.
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_LM_UPTIME_ID");
            this.Map(x => x.DateFrom).Column("DATE_FROM");
            this.Map(x => x.DateTo).Column("DATE_TO");
            this.Map(x => x.Status).Column("STATUS");
            // Length(1) limits the column to a single character, as used when the schema is
            // generated.
            this.Map(x => x.MissingInfoClosure).Column("MISSING_INFO_CLOSURE").Length(1);
            // Not.Nullable makes HOST_ID not-null, so an uptime without an LmHost cannot be saved.
            this.References(x => x.LmHost).Column("HOST_ID").Not.Nullable();
        }
    }

    /// <summary>
    /// Root of an aggregate: saving or deleting a process cascades to its features and unreleased
    /// products, but never to its agent procedure.
    /// </summary>
    public class MonitoredProcessMap : ClassMap<MonitoredProcess> {
        public MonitoredProcessMap(){
            this.Table(Tables.JALDEREN_MONITORED_PROCS);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_MONITORED_PROC_ID");
            this.Map(x => x.ProcName).Column("PROC_NAME");
            this.Map(x => x.ProcDesc).Column("PROC_DESC");
            this.Map(x => x.Vendor).Column("VENDOR");
            this.Map(x => x.Enabled).Column("ENABLED");
            this.Map(x => x.IsDeleted).Column("IS_DELETED");

            this.Map(x => x.TrackIdleTimes).Column("TRACK_IDLE_TIMES");

            this.Map(x => x.MinInacivityTimeInMinutes).Column("MIN_INACTIVITY_TIME_MINUTES");
            this.Map(x => x.ReleaseMethod).Column("RELEASE_METHOD");

            this.Map(x => x.CycleTimeInSeconds).Column("CYCLE_TIME_SECONDS");
            this.Map(x => x.MinIdleTimeInMinutes).Column("MINIMUM_IDLE_TIME_MINUTES");

            this.Map(x => x.ReleaseThreshold).Column("RELEASE_THRESHOLD");
            this.Map(x => x.CpuRate).Column("CPU_RATE");
            this.Map(x => x.UserRate).Column("USER_RATE");
            this.Map(x => x.IoRate).Column("IO_RATE");

            this.Map(x => x.ShutIdleSessions).Column("SHUT_IDLE_SESSIONS");
            this.Map(x => x.ConsiderCPU).Column("CONSIDER_CPU");
            this.Map(x => x.IsFake).Column("FAKED");

            // The agent procedure is loaded eagerly by an outer join together with the process; a
            // HOST-less or dangling AGNT_PROC_TMPLT_ID that points to no row throws instead of
            // giving null, and saving the process never saves the procedure.
            this.References(x => x.AgentProcedure).Column("AGNT_PROC_TMPLT_ID").Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(FluentNHibernate.Mapping.Laziness.False);
            // Inverse means PROC_ID is written from each feature's ParentProc, so a feature added
            // to the set must also have ParentProc set; AllDeleteOrphan deletes a feature row once
            // it is removed from the set.
            this.HasMany(x => x.ProcFeatures).AsSet().KeyColumn("PROC_ID").LazyLoad().Inverse().Cascade.AllDeleteOrphan();
            // Cascade.All saves and deletes unreleased rows with the process, but unlike
            // ProcFeatures a row removed from the set is not deleted.
            this.HasMany(x => x.ProcUnreleased).AsSet().KeyColumn("PROC_ID").LazyLoad().Inverse().Cascade.All();
        }
    }

    /// <summary>
    /// Child side of MonitoredProcess.ProcFeatures; this map owns the PROC_ID value.
    /// </summary>
    public class MonitoredProcFeatureMap : ClassMap<MonitoredProcFeature>{
        public MonitoredProcFeatureMap(){
            this.Table(Tables.JALDEREN_PROC_FEATURES);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_PROC_FEAT_ID");
            this.Map(x => x.FeatureName).Column("FEATURE_NAME");
            // The parent is loaded lazily and a PROC_ID with no matching process throws; no
            // cascade runs from a feature to its process.
            this.References(x => x.ParentProc).Column("PROC_ID").Cascade.None().LazyLoad().NotFound.Exception().Cascade.None();
        }
    }

    /// <summary>
    /// Child side of MonitoredProcess.ProcUnreleased, keyed back to the process by PROC_ID.
    /// </summary>
    public class MonitoredProcUnreleasedMap : ClassMap<MonitoredProcUnreleased> {
        public MonitoredProcUnreleasedMap() {
            this.Table(Tables.JALDEREN_PROC_UNRELEASED);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_PROC_UNRELEASED_ID");
            this.Map(x => x.ProductName).Column("PRODUCT_NAME");
            // A PROC_ID with no matching process row throws on load, and changes to the feature
            // never cascade to the process.
            this.References(x => x.ParentProc).Column("PROC_ID").Cascade.None().LazyLoad().Fetch.Join().NotFound.Exception();
        }
    }

    /// <summary>
    /// Maps delivered messages, each tied to one user row.
    /// </summary>
    public class JALDERENMessageMap : ClassMap<JALDERENMessage>{
        public JALDERENMessageMap(){
            this.Table(Tables.JALDEREN_MESSAGES_HS);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_MESSAGE_ID");
            this.Map(x => x.Hostname).Column("HOSTNAME");
            // FeatureName is stored in the PRODUCT_NAME column, so queries on the column and on
            // the property use different names.
            this.Map(x => x.FeatureName).Column("PRODUCT_NAME");
            this.Map(x => x.MessageType).Column("MESSAGE_TYPE");
            this.Map(x => x.DeliveryTime).Column("DELIVERY_TIME");
            // A USER_ID with no matching user row throws on load; saving a message never saves its
            // user.
            this.References(x => x.MessageUser).Column("USER_ID").Cascade.None().LazyLoad().Fetch.Join().NotFound.Exception();
        }
    }

    /// <summary>
    /// Pending denials keep the user and server as plain id values, not references, so no related
    /// row is loaded or checked.
    /// </summary>
    public class PendingDenialMap : ClassMap<PendingDenial>
    {
        public PendingDenialMap()
        {
            this.Table(Tables.JALDEREN_PENDING_DENIALS);
            this.LazyLoad();
            // The key column is named explicitly as ID.
            this.Id(x => x.ID, "ID").GeneratedBy.Native("GEN_JALDEREN_PENDING_DENIALS_ID");
            this.Map(x => x.DenialID).Column("DENIAL_ID");
            this.Map(x => x.DateUTC).Column("DATE_UTC");
            this.Map(x => x.UserID).Column("USER_ID");
            this.Map(x => x.Workstation).Column("WORKSTATION");
            this.Map(x => x.FeatureName).Column("FEATURE_NAME");
            this.Map(x => x.Vendor).Column("VENDOR");
            this.Map(x => x.ServerID).Column("SERVER_ID");
            this.Map(x => x.NumOfLicenses).Column("NUM_OF_LICENSES");
            this.Map(x => x.LicenseManager).Column("LICENSE_MANAGER");
            this.Map(x => x.DenialDateUTC).Column("DENIAL_DATE_UTC");
        }
    }

    /// <summary>
    /// Version rows are not lazy-loadable, so loads return the real object, never a proxy.
    /// </summary>
    public class JalderenVersionMap : ClassMap<JalderenVersion> {
        public JalderenVersionMap(){
            this.Table(Tables.JALDEREN_VERSION);
            // Major is the primary key and is assigned by the caller, so it must be set before
            // saving and two rows cannot share a major number.
            this.Id(x => x.Major).GeneratedBy.Assigned().Column("MAJOR");
            this.Map(x => x.Minor).Column("MINOR");
            this.Map(x => x.Build).Column("BUILD");
            this.Map(x => x.Revision).Column("REVISION");
            this.Map(x => x.VersionName).Column("VERSION_NAME");
        }
    }

    /// <summary>
    /// One row per week day, giving working hours and whether the day is worked.
    /// </summary>
    public class JALDERENWeekDayMap : ClassMap<JALDERENWeekDay>{
        public JALDERENWeekDayMap(){
            this.Table(Tables.JALDEREN_WORKDAYS);
            this.LazyLoad();
            // DayName is the assigned key, so each day name can occur in at most one row.
            this.Id(x => x.DayName).GeneratedBy.Assigned().Column("WEEK_DAY");
            this.Map(x => x.FromHour).Column("FROM_HOUR");
            this.Map(x => x.ToHour).Column("TO_HOUR");
            this.Map(x => x.IsWorkDay).Column("WORK_DAY");
        }
    }

    /// <summary>
    /// Same pattern as the other option maps, written without the this. qualifier; the key column
    /// is named ID.
    /// </summary>
    public class OptBorrowLowwaterMap : ClassMap<OptBorrowLowwater>
    {
        public OptBorrowLowwaterMap()
        {
            Table(Tables.JALDEREN_OPTION_BORROW_LOWWATER);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_BORROW_LOWWATER").Column("ID");
            // OPT_FILE_ID is a plain value; the option file row is neither loaded nor checked.
            Map(x => x.OptFileId).Column("OPT_FILE_ID");
            Map(x => x.FeatureName).Column("FEATURE_NAME");
            Map(x => x.KeywordName).Column("KEYWORD_NAME");
            Map(x => x.KeywordValue).Column("KEYWORD_VALUE");
            Map(x => x.NLicenses).Column("N_LICENSES");
        }
    }

    /// <summary>
    /// Stores comment lines per option file, each line as one row.
    /// </summary>
    public class OptCommentMap : ClassMap<OptComment>
    {
        public OptCommentMap()
        {
            this.Table(Tables.JALDEREN_OPTION_COMMENT);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_COMMENT_ID");
            this.Map(x => x.Line).Column("LINE");
            this.Map(x => x.OptFileId).Column("OPT_FILE_ID");
        }
    }

    /// <summary>
    /// Include/exclude maps record an entity by ENTITY_TYPE and ENTITY_ID; the "All" variants have
    /// no feature or keyword columns.
    /// </summary>
    public class OptExcludeAllMap : ClassMap<OptExcludeAll>
    {
        public OptExcludeAllMap()
        {
            this.Table(Tables.JALDEREN_OPTION_EXCLUDEALL);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_EXCLUDEALL_ID");
            this.Map(x => x.OptFileId).Column("OPT_FILE_ID");
            this.Map(x => x.EntityType).Column("ENTITY_TYPE");
            this.Map(x => x.EntityId).Column("ENTITY_ID");
        }
    }

    /// <summary>
    /// Feature-level borrow exclusion, with an optional keyword name and value pair like
    /// OptExcluded and OptIncluded.
    /// </summary>
    public class OptExcludeBorrowMap : ClassMap<OptExcludeBorrow>
    {
        public OptExcludeBorrowMap()
        {
            this.Table(Tables.JALDEREN_OPTION_EXCLUDE_BORROW);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_EXCLUDE_BOR_ID");
            this.Map(x => x.OptFileId).Column("OPT_FILE_ID");
            this.Map(x => x.FeatureName).Column("FEATURE_NAME");
            this.Map(x => x.EntityType).Column("ENTITY_TYPE");
            this.Map(x => x.EntityId).Column("ENTITY_ID");
            this.Map(x => x.KeywordName).Column("KEYWORD_NAME");
            this.Map(x => x.KeywordValue).Column("KEYWORD_VALUE");
        }
    }

    public class OptExcludedMap : ClassMap<OptExcluded>
    {
        public OptExcludedMap()
        {
            this.Table(Tables.JALDEREN_OPTION_EXCLUDED);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_EXCLUDED_ID");
            this.Map(x => x.OptFileId).Column("OPT_FILE_ID");
            this.Map(x => x.FeatureName).Column("FEATURE_NAME");
            this.Map(x => x.EntityType).Column("ENTITY_TYPE");
            this.Map(x => x.EntityId).Column("ENTITY_ID");
            this.Map(x => x.KeywordName).Column("KEYWORD_NAME");
            this.Map(x => x.KeywordValue).Column("KEYWORD_VALUE");
        }
    }


    /// <summary>
    /// Counterpart of OptExcludeAll for inclusion, with the same three value columns.
    /// </summary>
    public class OptIncludeAllMap : ClassMap<OptIncludeAll>
    {
        public OptIncludeAllMap()
        {
            this.Table(Tables.JALDEREN_OPTION_INCLUDEALL);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_INCLUDEALL_ID");
            this.Map(x => x.OptFileId).Column("OPT_FILE_ID");
            this.Map(x => x.EntityType).Column("ENTITY_TYPE");
            this.Map(x => x.EntityId).Column("ENTITY_ID");
        }
    }

    public class OptIncludeBorrowMap : ClassMap<OptIncludeBorrow>
    {
        public OptIncludeBorrowMap()
        {
            this.Table(Tables.JALDEREN_OPTION_INCLUDE_BORROW);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_INCLUDE_BORROW");
            this.Map(x => x.OptFileId).Column("OPT_FILE_ID");
            this.Map(x => x.FeatureName).Column("FEATURE_NAME");
            this.Map(x => x.EntityType).Column("ENTITY_TYPE");
            this.Map(x => x.EntityId).Column("ENTITY_ID");
            this.Map(x => x.KeywordName).Column("KEYWORD_NAME");
            this.Map(x => x.KeywordValue).Column("KEYWORD_VALUE");
        }
    }

    public class OptIncludedMap : ClassMap<OptIncluded>
    {
        public OptIncludedMap()
        {
            this.Table(Tables.JALDEREN_OPTION_INCLUDED);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_INCLUDED_ID");
            this.Map(x => x.OptFileId).Column("OPT_FILE_ID");
            this.Map(x => x.FeatureName).Column("FEATURE_NAME");
            this.Map(x => x.EntityType).Column("ENTITY_TYPE");
            this.Map(x => x.EntityId).Column("ENTITY_ID");
            this.Map(x => x.KeywordName).Column("KEYWORD_NAME");
            this.Map(x => x.KeywordValue).Column("KEYWORD_VALUE");
        }
    }

    /// <summary>
    /// Stores only an IP value and, unlike the other option maps, has no OPT_FILE_ID column.
    /// </summary>
    public class OptInternetMap : ClassMap<OptInternet>
    {
        public OptInternetMap()
        {
            this.Table(Tables.JALDEREN_OPTION_INTERNET);
            this.LazyLoad();
            this.Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_OPTION_INTERNET_ID");
            this.Map(x => x.IP).Column("IP");
        }
    }
}
