/*
 * Immutable identity of a process run by a user on a workstation, with case-insensitive value
 * equality so it can serve as a key in hash-based collections.
 */
using System;

namespace BravaTia.Server.VO
{
    public sealed class HandledProcess : IEquatable<HandledProcess>
    {
        public HandledProcess(string workstation, string userName, string processName)
        {
            Workstation = workstation;
            Username = userName;
            ProcessName = processName;
        }

        public string Workstation { get; }
        public string Username { get; }
        public string ProcessName { get; }

        /// <summary>
        /// All three strings must match under ordinal ignore-case comparison, so "HOST1" and
        /// "host1" count as the same workstation.
        /// </summary>
        public bool Equals(HandledProcess other)
        {
            return other != null &&
                   Workstation.Equals(other.Workstation, StringComparison.OrdinalIgnoreCase) &&
                   Username.Equals(other.Username, StringComparison.OrdinalIgnoreCase) &&
                   ProcessName.Equals(other.ProcessName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => Equals(obj as HandledProcess);

        /// <summary>
        /// FNV-style mixing: it starts from the offset basis, then for each field multiplies by the
        /// prime and XORs in that field's case-insensitive hash. A null field hashes as the string
        /// "0".
        /// </summary>
        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap around instead of throwing when overflow
            // checking is on.
            unchecked
            {
                int result = (int)2166136261;

                // Hashing ignores case, as Equals does, so "A" and "a" hash alike.
                result = (result * 16777619) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Username == null ? "0" : Username);
                result = (result * 16777619) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Workstation == null ? "0" : Workstation);
                result = (result * 16777619) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(ProcessName == null ? "0" : ProcessName);

                return result;
            }
        }

        public override string ToString() => $"Process Name: [{ProcessName}], User Name: [{Username}], Workstation: [{Workstation}]";
    }
}
