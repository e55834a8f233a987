/*
 * MapConstants holds shared column lengths. TmpNoDelete is a mapped entity: ProcessName becomes a
 * 50-character NOT NULL column, and RecordId, an int?, gets no NOT NULL from the convention.
 */
using System;
using FluentNHibernate.MappingModel;

namespace BravaTia.Server.DAL
{
    public class MapConstants
    {
        public const int ShortStr = 20;
        public const int MediumStr = 50;
        public const int CommonStr = 100;
        public const int LongStr = 255;
    };

    public class TmpNoDelete
    {
        [StringLength(MapConstants.MediumStr)]
        [NotNull]
        public virtual string ProcessName { get; set; }

        public virtual Nullable<int> RecordId { get; set; }
    }
}
