/*
 * Bundles a list of text lines with a server-local date, a vendor, a numeric host id and a reader
 * type. The constructor copies the given array into a new list, so Data is never null afterwards.
 * A null array yields an empty list, and later changes to the caller's array do not reach Data.
 */
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class LogData
    {
        public DateTime ServerLocalDate;
        public List<string> Data;
        public int HostId;
        public string Vendor;

        public LogReaderType LogType;

        public LogData(DateTime serverLocalDate, string[] data, string vendor, int hostId, LogReaderType logType)
        {
            ServerLocalDate = serverLocalDate;
            Data = new List<string>();
            if (data != null)
            {
                Data.AddRange(data);
            }
            Vendor = vendor;
            HostId = hostId;

            LogType = logType;
        }
    }
}
