/*
 * Describes a license file by path, CRC, CRC status and contents, and sets when two descriptions
 * count as equal.
 */
using System;

namespace BravaTia.Server.VO
{
    public class LicenseFile : IEquatable<LicenseFile>
    {
        public string Path { get; set; }
        public string Crc { get; set; }
        public string CrcStatus { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// Equal when Path and Crc match and both Data values are empty or both are not. The Data
        /// text and CrcStatus are not compared, and a null other, Path or Crc throws.
        /// </summary>
        public bool Equals(LicenseFile other)
        {
           return Path.Equals(other.Path) && Crc.Equals(other.Crc) && ((string.IsNullOrEmpty(Data) && string.IsNullOrEmpty(other.Data))
               || (!string.IsNullOrEmpty(Data) && !string.IsNullOrEmpty(other.Data)));
        }
    }
}
