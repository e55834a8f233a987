/*
 * Maps LmFilesForDownload, a file named for download from a license manager host together with its
 * path on that host, to its table. It is the child side of LMHost.FilesForDownload.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings
{
    public class LmFilesForDownloadMap : ClassMap<LmFilesForDownload>
    {
        public LmFilesForDownloadMap()
        {
            Table(Tables.JALDEREN_LM_FILES_FOR_DOWNLOAD);
            LazyLoad();
            Id(x => x.Id).GeneratedBy.Native("GEN_LM_FILES_ID").Column("ID");
            // LMHOST_ID is the key used by the host's inverse FilesForDownload bag, so setting
            // this reference is what links a file to its host.
            References(x => x.LmHost).Column("LMHOST_ID");

            // File name is required and capped at 200 characters.
            Map(x => x.FileName)
                .Column("FILE_NAME")
                .Not.Nullable()
                .Length(200);
            // The path may be null and holds up to 1000 characters.
            Map(x => x.PathOnHost)
                .Column("PATH_ON_HOST")
                .Length(1000);
        }   
    }
}
