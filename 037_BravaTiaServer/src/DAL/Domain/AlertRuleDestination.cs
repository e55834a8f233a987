/*
 * Destination of an alert rule: where and when a notification goes, with optional users and
 * license servers. CopyFrom fills it from a service data contract, rewriting Address for broker
 * command destinations and resolving users and servers through repositories scoped to the given
 * customer name.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.DAL.Domain
{
    public class AlertRuleDestination
    {
        #region [ Properties ]
        public virtual int ID { get; set; }
        public virtual int Order { get; set; }
        public virtual AlertRuleDestinationType Type { get; set; }
        public virtual string Address { get; set; }
        public virtual string TimePattern { get; set; }
        public virtual char CustomPattern { get; set; }
        public virtual char SuppressDuplicates { get; set; }
        public virtual char? IncludeInvolvedEntities { get; set; }
        public virtual AlertRule Rule { get; set; }
        public virtual IList<User> Users { get; set; }
        public virtual IList<LicenseServer> Servers { get; set; }
        public virtual string CustomTitle { get; set; }
        #endregion [ Properties ]

        public AlertRuleDestination()
        {
        }

        #region [ Methods ]
        public virtual void CopyFrom(Services.DataContracts.AlertRuleDestination dest, string customerName)
        {
            ID = dest.ID;
            Type = dest.Type;
            Order = dest.Order;
            TimePattern = dest.TimePattern;
            CustomPattern = dest.CustomPattern;
            SuppressDuplicates = dest.SuppressDuplicates;
            IncludeInvolvedEntities = dest.IncludeInvolvedEntities;
            Address = dest.Address;
            CustomTitle = dest.CustomTitle;

            // For broker commands, Address holds the command name, plus the contract's address
            // only for the custom command: custom with address "X" gives "custom X", and any other
            // command gives just its name.
            if (Type == AlertRuleDestinationType.BrokerLMCommand)
            {
                if (dest.BrokerCommand == BrokerCommands.custom && !string.IsNullOrWhiteSpace(dest.Address))
                {
                    Address = $"{dest.BrokerCommand} {dest.Address}";
                }
                else
                {
                    Address = dest.BrokerCommand.ToString();
                }
            }

            // Users is replaced only when the contract lists at least one user; an empty or null
            // list keeps the existing collection.
            if (dest.Users != null && dest.Users.Count > 0)
            {
                Users = new List<User>();

                UserRepository rep = new UserRepository(customerName);
                foreach (var user in dest.Users)
                {
                    // IDs that find no user are skipped without error, so the list may hold fewer
                    // entries than the contract.
                    User u = rep.GetById(user.ID, false, false);
                    if (u != null)
                    {
                        Users.Add(u);
                    }
                }
            }

            // Servers follows the same rule as Users: replaced only for a non-empty list, with
            // unresolved entries dropped.
            if (dest.Servers != null && dest.Servers.Count > 0)
            {
                Servers = new List<LicenseServer>();

                LicenseServerRepository rep = new LicenseServerRepository(customerName, null);

                foreach (LicenseServerDC server in dest.Servers)
                {
                    // A positive ID is looked up directly; an ID of 0 or less falls back to
                    // matching by the server's description.
                    LicenseServer s = server.ID > 0 ? rep.GetById(server.ID) : rep.GetByServerDescription(server.Description);
                    if (s != null)
                    {
                        Servers.Add(s);
                    }
                }
            }
        }
        #endregion [ Methods ]
    }
}
