/*
 * Holds one message record that ties a hostname, a user and a feature name to a message type and a
 * delivery time; each property passes straight through to its backing field.
 */
using System;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class JALDERENMessage
    {
        private int? _id;
        private string _hostname;
        private User _user;
        private string _featureName;
        private JALDERENMessageTypes_Obsolete _messageType;
        private DateTime _deliveryTime;

        /// <summary>
        /// ID is nullable and stays null until it is assigned.
        /// </summary>
        public virtual int? ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual string Hostname
        {
            get { return _hostname; }
            set { _hostname = value; }
        }

        public virtual User MessageUser
        {
            get { return _user; }
            set { _user = value; }
        }

        public virtual string FeatureName
        {
            get { return _featureName; }
            set { _featureName = value; }
        }

        /// <summary>
        /// Values are limited to the members of JALDERENMessageTypes_Obsolete.
        /// </summary>
        public virtual JALDERENMessageTypes_Obsolete MessageType
        {
            get { return _messageType; }
            set { _messageType = value; }
        }

        public virtual DateTime DeliveryTime
        {
            get { return _deliveryTime; }
            set { _deliveryTime = value; }
        }


    }
}
