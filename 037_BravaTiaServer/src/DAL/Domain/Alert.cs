/*
 * Persisted alert with a title, severity text, UTC delivery time and its destinations.
 * Destinations stays null until the first AddDestination call creates the list, so code that reads
 * the property directly must allow for null when nothing was added.
 */
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Domain
{
    public class Alert
    {
        private int _id;
        private string _alertTitle;
        private string _alertSeverity;
        private System.DateTime _deliveryTimeUTC;
        private IList<AlertDestination> _destinations;

        public virtual int ID    
        { 
            get { return _id; }
            set { _id = value; }
        }

        public virtual string AlertTitle
        {
            get { return _alertTitle; }
            set { _alertTitle = value; }
        }

        public virtual string Severity
        {
            get { return _alertSeverity; }
            set{ _alertSeverity = value;}
        }

        public virtual System.DateTime DeliveryTimeUTC
        {
            get { return _deliveryTimeUTC; }
            set { _deliveryTimeUTC = value; }
        }

        public virtual IList<AlertDestination> Destinations
        {
            get { return _destinations; }
            set { _destinations = value; }
        }

        public virtual void AddDestination(AlertDestination destination)
        {
            // Links the destination back to this alert before storing it, so the destination's
            // ParentAlert and this list stay in step.
            destination.ParentAlert = this;
            if (_destinations == null)
            {
                _destinations = new List<AlertDestination>();
            }
            _destinations.Add(destination);
        }
    }
}
