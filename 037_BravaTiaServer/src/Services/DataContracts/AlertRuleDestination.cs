/*
 * Serializable alert rule destination that CopyFrom builds from the DAL domain destination. It
 * copies the plain fields and, for broker LM command destinations, splits Address into a
 * BrokerCommands value and the remaining text. It also maps domain users and servers into lighter
 * User and LicenseServerDC contract objects that carry only ID and name or description.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
    [DataContract]
    public class AlertRuleDestination
    {
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public int Order { get; set; }

        [DataMember]
        public AlertRuleDestinationType Type { get; set; }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public BrokerCommands BrokerCommand { get; set; }

        [DataMember]
        public string TimePattern { get; set; }

        [DataMember]
        public char CustomPattern { get; set; }

        [DataMember]
        public char SuppressDuplicates { get; set; }

        [DataMember]
        public char? IncludeInvolvedEntities { get; set; }

        [DataMember]
        public IList<User> Users { get; set; }

        [DataMember]
        public IList<LicenseServerDC> Servers { get; set; }

        [DataMember]
        public string CustomTitle { get; set; }

        public void CopyFrom(DAL.Domain.AlertRuleDestination dest)
        {
            ID = dest.ID;
            Order = dest.Order;
            Type = dest.Type;
            TimePattern = dest.TimePattern;
            CustomPattern = dest.CustomPattern;
            SuppressDuplicates = dest.SuppressDuplicates;
            IncludeInvolvedEntities = dest.IncludeInvolvedEntities;
            Address = dest.Address;
            CustomTitle = dest.CustomTitle;

            // Only broker LM command destinations with a non-blank address are parsed. For any
            // other destination, BrokerCommand keeps its default value and Address stays exactly
            // as copied.
            if ((Type == AlertRuleDestinationType.BrokerLMCommand) && (!string.IsNullOrWhiteSpace(dest.Address)))
            {
                BrokerCommands command;
                var firstSpaceIndex = dest.Address.IndexOf(' ');

                if (firstSpaceIndex > -1)
                {
                    // The text before the first space is tried as an enum name, and an
                    // unrecognised word falls back to custom. For "abc def", "abc" is parsed; if
                    // it is not a member, BrokerCommand becomes custom.
                    BrokerCommand = Enum.TryParse<BrokerCommands>(dest.Address.Substring(0, firstSpaceIndex), out command) ? command : BrokerCommands.custom;

                    // Only the custom case cuts Address down to the text after the first space, so
                    // "abc def" leaves "def". A recognised command keeps the full address, and a
                    // space with nothing after it leaves Address whole.
                    if ((BrokerCommand == BrokerCommands.custom) && (dest.Address.Length > (firstSpaceIndex + 1)))
                    {
                        Address = dest.Address.Substring(firstSpaceIndex + 1);
                    }
                }
                else
                {
                    // With no space, the whole address is tried as the command name, and Address
                    // itself is left unchanged.
                    BrokerCommand = Enum.TryParse<BrokerCommands>(dest.Address, out command) ? command : BrokerCommands.custom;
                }
            }

            // Users and Servers stay null when the domain lists are null, not empty.
            if (dest.Users != null)
            {
                // u.ID.Value throws if a domain user has a null ID.
                Users = dest.Users.Select(u => new User() { ID = u.ID.Value, Username = u.UserName }).ToList();
            }

            if (dest.Servers != null)
            {
                Servers = dest.Servers.Select(ls => new LicenseServerDC() { ID = ls.ID, Description = ls.Description }).ToList();
            }
        }
    }
}
