/*
 * Holds one option file read from a license server: its path, vendor, description, full text, CRC
 * and timestamps, along with its host groups and groups. Init fills these fields from an
 * OptionFileReaderMessage and converts the message's local time to UTC with the given time zone.
 * Flags are chars that hold '0' or '1'. The constructor clears all three flags and stamps
 * LastModified with the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Shared.Public;
using BravaTia.Server.VO.BrokerMessages;

namespace BravaTia.Server.DAL.Domain
{
    public class OptionFile
    {
        public OptionFile()
        {
            IsModified = '0';
            EnableAutoUpdate = '0';
            LastModified = DateTime.UtcNow;
            OverrideOnLicenseServer = '0';
        }

        protected internal virtual void Init(OptionFileReaderMessage optFileReaderMessage, TimeZoneInfo timezone)
        {
            // The message time is local to the given zone. A message at 14:00 in a zone at UTC+2
            // gives 12:00 UTC for both timestamps set below.
            var utcTime = TimeZoneInfo.ConvertTimeToUtc(optFileReaderMessage.LmServerMessageLocalTime, timezone);
            FilePath = optFileReaderMessage.OptionFilePath;
            Description = optFileReaderMessage.OptionFileDescription;
            RecentUploadTimeUTC = utcTime;
            Vendor = optFileReaderMessage.Vendor;
            // CrcCheckTimeUTC changes only when the status is exactly "same" or "new", matched
            // case-sensitively. Any other status leaves the previous check time in place.
            if ((optFileReaderMessage.CrcStatus == "same") || (optFileReaderMessage.CrcStatus == "new")) {
                CrcCheckTimeUTC = utcTime;
            }
            // Data lines are joined with the platform newline, so the lines "a" and "b" become
            // "a", a newline, then "b".
            FileText = string.Join(Environment.NewLine, optFileReaderMessage.Data);
            Crc = optFileReaderMessage.Crc;
        }

        public virtual int ID
        {
            get;
            set;
        }

        public virtual string Vendor
        {
            get;
            set;
        }

        public virtual string Description
        {
            get;
            set;
        }

        public virtual string FilePath
        {
            get;
            set;
        }

        public virtual DateTime? RecentUploadTimeUTC
        {
            get;
            set;
        }

        public virtual DateTime? CrcCheckTimeUTC
        {
            get;
            set;
        }

        public virtual LicenseServer ParentServer
        {
            get;
            set;
        }

        public virtual char IsModified
        {
            get;
            set;
        }

        public virtual IList<Group> HostGroups
        {
            get;
            set;
        }

        public virtual IList<Group> Groups
        {
            get;
            set;
        }

        public virtual char EnableAutoUpdate
        {
            get;
            set;
        }
        public virtual string UpdateTime
        {
            get;
            set;
        }
        public virtual DateTime? LastModified
        {
            get;
            set;
        }

        public virtual char OverrideOnLicenseServer
        {
            get;
            set;
        }

        public virtual string FileText
        {
            get;
            set;
        }

        public virtual string Crc
        {
            get;
            set;
        }

        public override string ToString()
        {
            // ParentServer must be set, because its Description is read directly. The output looks
            // like "[server] - [vendor] - [description]".
            return "[" + ParentServer.Description + "] - [" + Vendor + "] - [" + this.Description + "]";
        }
    }
}
