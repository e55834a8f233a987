/*
 * Pairs a license level string with the place it was read from or is to be written to.
 */
using BravaTia.Shared.Enums;
using System;


namespace BravaTia.Shared.VO.ArcGis
{
    public class ArcGisLevelInfo
    {
        public String Level { get; set; }

        public ArcGisLevelLocationType LocationType { get; set; }
    }
}
