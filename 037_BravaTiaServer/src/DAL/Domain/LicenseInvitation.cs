/*
 * Records a user's reservation of a feature on a license server, identifying the feature by name,
 * vendor, version, license type and additional key. It also keeps when the reservation was
 * inserted and whether and when the license became available.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseInvitation
    {
        private int? _id;
        private User _user;
        private DateTime _insertDate;
        private char _available;
        private DateTime? _availableTimeUTC;

        public virtual int? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual User ReservingUser
        {
            get { return _user; }
            set { _user = value; }
        }

        public virtual DateTime InsertDate
        {
            get { return _insertDate; }
            set { _insertDate = value; }
        }

        /// <summary>
        /// Available is a character flag, and no values are checked here.
        /// </summary>
        public virtual char Available
        {
            get { return _available; }
            set { _available = value; }
        }

        public virtual DateTime? AvailableTimeUTC
        {
            get { return _availableTimeUTC;}
            set { _availableTimeUTC = value; }
        }

        public virtual string FeatureName { get; set; }
        public virtual string Vendor { get; set; }
        public virtual string Version { get; set; }
        public virtual Shared.Public.Enums.LicenseTypes LicenseType { get; set; }
        public virtual string AdditionalKey { get; set; }
        public virtual LicenseServer ParentServer { get; set; }

        /// <summary>
        /// Uses null-conditional access on ParentServer and ReservingUser, so a missing server or
        /// user prints as empty instead of throwing.
        /// </summary>
        public override string ToString()
        {
            return $"ID: {ID}, FeatureName: {FeatureName}, Vendor: {Vendor}, Version:{Version}, LicenseType: {LicenseType}, AdditionalKey:{AdditionalKey}, ParentServer: [{ParentServer?.Description}],  UserName: {ReservingUser?.UserName}, InsertDate: {InsertDate}";
        }
    }
}
