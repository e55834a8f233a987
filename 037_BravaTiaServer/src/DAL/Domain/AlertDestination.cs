/*
 * One target of an alert: an address string, a destination type and a link back to the owning
 * Alert.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class AlertDestination
    {
        private int? _id;
        private Alert _parentAlert;
        private string _destinationAddress;
        private AlertRuleDestinationType _destinationType;

        public AlertDestination()
        { }
        public AlertDestination(AlertDestination otherAlertDestination)
        {
            // Copies only the address and type. ID and ParentAlert stay unset, so the copy is a
            // new, unattached destination that can be added to another alert.
            _destinationAddress = otherAlertDestination.DestinationAddress;
            _destinationType = otherAlertDestination.DestinationType;
        }

        public virtual int? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual Alert ParentAlert
        {
            get { return _parentAlert; }
            set { _parentAlert = value; }
        }

        public virtual AlertRuleDestinationType DestinationType
        {
            get { return _destinationType; }
            set { _destinationType = value; }
        }
        public virtual string DestinationAddress
        {
            get { return _destinationAddress; }
            set { _destinationAddress = value; }
        }

    }
}
