/*
 * Maps an lmutil output row: server, port, raw output text, capture and execution times, a format
 * tag, a processing status and a link to its license server. The map marks every column except
 * STATUS as not updatable, so saving a loaded row can change only its status.
 */
using FluentNHibernate.Mapping;
using System;

namespace BravaTia.Actions
{
    public class LMUtilOutput
    {
        private int _id;
        private string _server;
        private int _port;
        private string _outputText;
        private DateTime _timeUTC;
        private LicenseServer _licenseServer;
        /// <summary>
        /// New objects start as New, one of the two statuses PreV3200Action picks up.
        /// </summary>
        private int _lmOutputStatus = (int)LmOutputStatus.New;

        public virtual int ID { get { return _id; } set { _id = value; } }
        /// <summary>
        /// Stored lowercased; a null value throws NullReferenceException.
        /// </summary>
        public virtual string Server { get { return _server; } set { _server = value.ToLower(); } }
        public virtual int Port { get { return _port; } set { _port = value; } }
        public virtual string OutputText { get { return _outputText; } set { _outputText = value; } }
        public virtual DateTime TimeUTC { get { return _timeUTC; } set { _timeUTC = value; } }
        public virtual string Format { get; set; }
        public virtual LicenseServer LicenseServer { get { return _licenseServer; } set { _licenseServer = value; } }
        public virtual int Status { get { return _lmOutputStatus; } set { _lmOutputStatus = value; } }
        public virtual DateTime ExcutionTimeUtc { get; set; }
    }
    public class LMUtilOutputMap : ClassMap<LMUtilOutput>
    {
        public LMUtilOutputMap()
        {
            Table(PreV3200Action.TableCase("JALDEREN_LMUTIL_OUTPUT"));
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_LMUTIL_OUTPUT_ID").Column("ID");
            Map(x => x.Server).Column("SERVER").Length(255).Not.Update();
            Map(x => x.Port).Column("PORT").Not.Nullable().Not.Update();
            Map(x => x.TimeUTC).Column("TIME_UTC").Not.Update();
            Map(x => x.Format).Column("FROMAT").Length(20).Not.Update();
            // Kept as a character large object, so output longer than a normal string column still
            // fits.
            Map(x => x.OutputText).Column("OUTPUT_TEXT").CustomType("StringClob").CustomSqlType("nvarchar(max)").Not.Update();
            // Many output rows can point to one license server through this foreign key.
            References(x => x.LicenseServer).Column("LICENSE_SERVER_ID").Not.Update();
            Map(x => x.Status).Column("STATUS");
            Map(x => x.ExcutionTimeUtc).Column("EXECUTION_DATE_UTC").Not.Nullable().Not.Update();
        }
    }
}
