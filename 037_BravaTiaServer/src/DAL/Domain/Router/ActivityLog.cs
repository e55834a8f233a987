/*
 * Maps one router activity report onto a persisted log row. Init copies the contract object's
 * fields and turns its Deny flag into the character '1' or '0'. It also links the row to the
 * router passed in, so the log can be reached from Router.ActivityLogs.
 */
using System;
using NHibernate;
using NHibernate.Linq;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain.Router
{
    public class ActivityLog
    {
        public ActivityLog()
        {

        }

        #region Members

        public virtual int ID { get; set; }
        public virtual DateTime TimestampUtc { get; set; }
        [StringLength(50)]
        public virtual string ActivityUID { get; set; }
        public virtual RouterActivityLogType LogType { get; set; }
        [StringLength(50)]
        public virtual string UserIP { get; set; }
        [StringLength(50)]
        public virtual string UserName { get; set; }
        [StringLength(50)]
        public virtual string Workstation { get; set; }
        [StringLength(50)]
        public virtual string TargetIP { get; set; }
        [StringLength(15)]
        public virtual string TargetPort { get; set; }
        /// <summary>
        /// Holds '1' for a denied activity and '0' otherwise, as set by Init from the boolean Deny.
        /// </summary>
        public virtual char IsDeny { get; set; }
        public virtual Router ParentRouter { get; set; }

        #endregion

        /// <summary>
        /// Sets every mapped field except ID from the received activity. Any values already on this
        /// instance are overwritten, not merged.
        /// </summary>
        public virtual void Init(RouterActivityLog activity, Router parentRouter)
        {
            ActivityUID = activity.ActivityUID;
            IsDeny = activity.Deny ? '1' : '0';
            LogType = activity.LogType;
            TargetIP = activity.DestinationHost;
            TargetPort = activity.DestinationPort;
            UserIP = activity.UserIP;
            UserName = activity.UserName;
            ParentRouter = parentRouter;
            Workstation = activity.WorkStation;
            // The contract's TimeStamp is stored as it is. No time-zone conversion happens here,
            // so it must already be in UTC for the column name to hold.
            TimestampUtc = activity.TimeStamp;
        }
    }
}
