/*
 * Holds a license file's text, its CRC and path, the UTC time it was received, an optional
 * obsoletion date, and its parent license server.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class LMLicenseFile
    {
        public virtual int ID { get; set; }

        public virtual string LicenseText { get; set; }

        public virtual string CRC { get; set; }

        public virtual DateTime ReceiveDateUTC { get; set; }

        public virtual DateTime? ObsoletionDate { get; set; }

        public virtual LicenseServer ParentServer { get; set; }

        public virtual string LicenseFilePath { get; set; }


    }
}
