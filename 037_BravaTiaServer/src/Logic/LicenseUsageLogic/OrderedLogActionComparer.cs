/*
 * Wraps a log action with an integer Id; the comparer treats two wrappers as equal exactly when
 * their Ids match, ignoring the wrapped action, so hash sets and Distinct keep one wrapper per Id.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class OrderedLogAction
    {
        public int Id;
        public ILogAction LogAction;

        public OrderedLogAction(int id, ILogAction action)
        {
            Id = id;
            LogAction = action;
        }

        public override string ToString()
        {
            return string.Format("[ID:{0}, ActionTimeUtc:{1}, UserName:{2}, Workstation:{3}", Id, LogAction.ActionTimeUtc, LogAction.UserName, LogAction.WorkstationName);
        }
    }

    public class OrderedLogActionComparer : IEqualityComparer<OrderedLogAction>
    {
        public bool Equals(OrderedLogAction x, OrderedLogAction y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(OrderedLogAction obj)
        {
            // The Id itself serves as the hash code, consistent with Equals.
            return obj.Id;
        }
    }

}
