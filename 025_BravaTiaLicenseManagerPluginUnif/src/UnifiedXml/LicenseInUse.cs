/*
 * Holds one USER element: the attributes read from XML plus server, host and session fields left
 * for other code to fill. Two setters derive state. start_time_utc text becomes LmStartTime when
 * it parses as a number, and the borrowed flag becomes the 1 or 0 returned by the interface's
 * Borrowed. Equals compares, and GetHashCode hashes, the same fields through the ILicenseInUse
 * view. Both use LicenseUser.UserName rather than the XML name, so LicenseUser must be set first,
 * as LMUnifiedResult.UpdateSessionsList does. The platform attribute, VendorString and
 * LicenseVendor take part in neither.
 */
using System;
using System.Xml.Serialization;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml.UnifiedXml
{
    [Serializable]
    public class LicenseInUse : ILicenseInUse, IEquatable<ILicenseInUse>
    {
        /// <summary>
        /// Integer form of the borrowed flag. It is rewritten whenever IsBorrowed is set and can
        /// otherwise be set only through the interface.
        /// </summary>
        private int _borrowed;

        private string _strtUTC;
        private bool _isBorrowed;

        [XmlIgnore]
        public LicenseTypes LicenseType { get; set; }

        [XmlAttribute("name")]
        public virtual string UserName { get; set; }

        [XmlAttribute("workstation")]
        public virtual string WorkstationName { get; set; }

        [XmlAttribute("start_time_utc")]
        public virtual string StrtUTC
        {
            get => _strtUTC;

            set
            {
                _strtUTC = value;

                // Blank or non-numeric text keeps the raw string but leaves LmStartTime unchanged,
                // or at the DateTime default if it was never set.
                if (value != null && value.Trim() != "" && double.TryParse(value, out var dateDouble))
                    LmStartTime = Tools.Num2Date(dateDouble, true);
            }
        }

        [XmlAttribute("number_of_lics")]
        public virtual int NumOfLicenses { get; set; }

        [XmlAttribute("linger_time")]
        public virtual int LingerTime { get; set; }

        [XmlAttribute("borrowed")]
        public virtual bool IsBorrowed
        {
            get => _isBorrowed;

            set
            {
                _isBorrowed = value;

                // For example, borrowed="true" makes Borrowed 1 and "false" makes it 0.
                if (_isBorrowed)
                    _borrowed = 1;
                else
                    _borrowed = 0;
            }
        }

        [XmlAttribute("platform")]
        public virtual string platform { get; set; }

        [XmlIgnore]
        int ILicenseInUse.Borrowed
        {
            get { return _borrowed; }
            // Does not touch _isBorrowed, so after an interface write the two can disagree until
            // IsBorrowed is set again.
            set { _borrowed = value; }
        }

        [XmlIgnore]
        public string GroupByValue { get; set; }

        [XmlIgnore]
        public int Handle { get; set; }

        [XmlIgnore]
        public string HostID { get; set; }

        [XmlIgnore]
        public string IP { get; set; }

        [XmlIgnore]
        public IUser LicenseUser { get; set; }

        [XmlIgnore]
        public string LicenseVersion { get; set; }

        [XmlIgnore]
        public string LicenseVendor { get; set; }
        

        /// <summary>
        /// Filled from StrtUTC and compared in both equality and hashing.
        /// </summary>
        [XmlIgnore]
        public DateTime LmStartTime { get; set; }

        [XmlIgnore]
        public string Password { get; set; }

        [XmlIgnore]
        public string ServerName { get; set; }

        [XmlIgnore]
        public int? ServerPort { get; set; }

        [XmlIgnore]
        public string VendorString { get; set; }

        [XmlIgnore]
        public bool StartTimeNotAccurate { get; set; }

        [XmlIgnore]
        public bool IsHeld { get; set; }        

        /// <summary>
        /// A null argument is unequal and the same reference is equal. Otherwise every listed field
        /// must match; nullable strings and ServerPort count as equal when both sides lack a value.
        /// Borrowed is read through the interface, so the integer is compared, not the bool.
        /// </summary>
        public bool Equals(ILicenseInUse other)
        {
            //Check whether the compared object is null. 
            if ((object)other == null)
                return false;

            //Check whether the compared object references the same data. 
            if ((object)this == (object)other)
                return true;

            //Check whether the properties are equal. 
            if (((ILicenseInUse) this).LicenseUser.UserName.Equals(other.LicenseUser.UserName) 
            && ((ILicenseInUse) this).WorkstationName.Equals(other.WorkstationName)
            && ((ILicenseInUse) this).Borrowed.Equals(other.Borrowed)
            && (((ILicenseInUse) this).GroupByValue == null && other.GroupByValue == null || ((ILicenseInUse) this).GroupByValue.Equals(other.GroupByValue))
            && ((ILicenseInUse) this).Handle.Equals(other.Handle)
            && (((ILicenseInUse) this).HostID == null && other.HostID == null || ((ILicenseInUse) this).HostID.Equals(other.HostID))
            && (((ILicenseInUse) this).IP == null && other.IP == null || ((ILicenseInUse) this).IP.Equals(other.IP))
            && (((ILicenseInUse) this).LicenseVersion == null && other.LicenseVersion == null || ((ILicenseInUse) this).LicenseVersion.Equals(other.LicenseVersion))
            && ((ILicenseInUse) this).LingerTime.Equals(other.LingerTime)
            && ((ILicenseInUse) this).LmStartTime.Equals(other.LmStartTime) && ((ILicenseInUse) this).NumOfLicenses.Equals(other.NumOfLicenses)
            && (((ILicenseInUse) this).Password == null && other.Password == null || ((ILicenseInUse) this).Password.Equals(other.Password))
            && (((ILicenseInUse) this).ServerName == null && other.ServerName == null || ((ILicenseInUse) this).ServerName.Equals(other.ServerName))
            && (!((ILicenseInUse) this).ServerPort.HasValue && !other.ServerPort.HasValue || ((ILicenseInUse) this).ServerPort.Equals(other.ServerPort))
            && ((ILicenseInUse) this).StartTimeNotAccurate.Equals(other.StartTimeNotAccurate)
            && ((ILicenseInUse) this).IsHeld.Equals(other.IsHeld)
            && ((ILicenseInUse) this).LicenseType.Equals(other.LicenseType)
               
            )
                return true;

            return false;
        }


        /// <summary>
        /// Hashes the same fields Equals compares, so sessions that compare equal get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            // The multiplications overflow by design; unchecked lets them wrap instead of
            // throwing.
            unchecked
            {
                // Uses FNV-style constants. The start value is the offset basis already multiplied
                // by the prime. The (int) cast of the out-of-range literal is only allowed inside
                // this unchecked block.
                int hash = (int) 2166136261 * 16777619;
                // Each field is turned into a string, with null becoming "0", so a null field and
                // the text "0" hash the same.
                hash ^= (((ILicenseInUse) this).LicenseUser.UserName == null ? "0" : ((ILicenseInUse) this).LicenseUser.UserName).GetHashCode();
                hash = hash * 16777619 ^ (((ILicenseInUse) this).WorkstationName == null ? "0" : ((ILicenseInUse) this).WorkstationName).GetHashCode();
                // Value fields go through ToString, so Borrowed 1 hashes as the string "1".
                hash = hash * 16777619 ^ ((ILicenseInUse) this).Borrowed.ToString().GetHashCode();
                hash = hash * 16777619 ^ (((ILicenseInUse) this).GroupByValue == null ? "0" : ((ILicenseInUse) this).GroupByValue).GetHashCode();
                hash = hash * 16777619 ^ ((ILicenseInUse) this).Handle.ToString().GetHashCode();
                hash = hash * 16777619 ^ (((ILicenseInUse) this).HostID == null ? "0" : ((ILicenseInUse) this).HostID).GetHashCode();
                hash = hash * 16777619 ^ (((ILicenseInUse) this).IP == null ? "0" : ((ILicenseInUse) this).IP).GetHashCode();
                hash = hash * 16777619 ^ (((ILicenseInUse) this).LicenseVersion == null ? "0" : ((ILicenseInUse) this).LicenseVersion).GetHashCode();
                hash = hash * 16777619 ^ ((ILicenseInUse) this).LingerTime.ToString().GetHashCode();
                hash = hash * 16777619 ^ ((ILicenseInUse) this).LmStartTime.ToString().GetHashCode();
                hash = hash * 16777619 ^ ((ILicenseInUse) this).NumOfLicenses.ToString().GetHashCode();
                hash = hash * 16777619 ^ (((ILicenseInUse) this).Password == null ? "0" : ((ILicenseInUse) this).Password).GetHashCode();
                hash = hash * 16777619 ^ (((ILicenseInUse) this).ServerName == null ? "0" : ((ILicenseInUse) this).ServerName).GetHashCode();
                // A ServerPort without a value hashes as "0", the same as port 0.
                hash = hash * 16777619 ^ (!((ILicenseInUse) this).ServerPort.HasValue ? "0" : ((ILicenseInUse) this).ServerPort.ToString()).GetHashCode();
                hash = hash * 16777619 ^ ((ILicenseInUse) this).StartTimeNotAccurate.ToString().GetHashCode();
                hash = hash * 16777619 ^ ((ILicenseInUse) this).IsHeld.ToString().GetHashCode();
                hash = hash * 16777619 ^ ((ILicenseInUse) this).LicenseType.ToString().GetHashCode();
                return hash;
            }
        }

    }
}
