using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.XML;

namespace BravaTia.Server
{
    /// <summary>
    /// Replies to the administration-permission, guest-role, default-time-zone and denial-type
    /// requests, and the message-type rename of a built reply.
    /// </summary>
    public sealed partial class XMLBuilder : BaseBuilder
    {
        /// <summary>
        /// One ITEM per administration item: its number, name, permission and, when restricted,
        /// the reason.
        /// </summary>
        public static string BuildAdministrationItemsPermissionsMessage(Dictionary<AdministrationItems, Tuple<ACLPermissionType, PermissionRestrictionReason?>> permissions)
        {
            var context = XmlUlmContext.Create();
            context.Ulm.AddMessage(MessageTypes.AdministrationPermissions);
            var items = context.Ulm.AddItem("PERMISSIONS");
            foreach (var permission in permissions ?? new Dictionary<AdministrationItems, Tuple<ACLPermissionType, PermissionRestrictionReason?>>())
            {
                items.AddItem("ITEM")
                    .SetAttribute("id", ((int)permission.Key).ToString())
                    .SetAttribute("name", permission.Key.ToString())
                    .SetAttribute("permission", permission.Value.Item1.ToString())
                    .SetAttributeIfNotNull("reason", permission.Value.Item2?.ToString());
            }
            return context.AsString();
        }

        /// <summary>ENABLE_GUEST_ACCOUNT holds "true" or "false", as the update request sends it.</summary>
        public static string BuildShowGuestRoleSettingMessage(bool showGuestRole)
        {
            var context = XmlUlmContext.Create();
            context.Ulm.AddMessage(MessageTypes.ShowGuestRoleSetting);
            context.Ulm.AddItem("ENABLE_GUEST_ACCOUNT").Element.InnerText = showGuestRole.ToString().ToLowerInvariant();
            return context.AsString();
        }

        /// <summary>TIMEZONE as the update request sends it: use_default and the zone as text.</summary>
        public static string BuildDefaultTimeZoneSettingMessage(DefaultTimeZoneSettings settings)
        {
            var context = XmlUlmContext.Create();
            context.Ulm.AddMessage(MessageTypes.DefaultTimeZoneSetting);
            var timeZone = context.Ulm.AddItem("TIMEZONE").SetAttribute("use_default", settings.UseDefaultTimeZoneSetting.ToString().ToLowerInvariant());
            timeZone.Element.InnerText = settings.DefaultTimeZoneSetting ?? string.Empty;
            return context.AsString();
        }

        /// <summary>
        /// The denial categories the DENIAL rows carry by number, each with its name.
        /// </summary>
        public static string DenialMessageTypeList()
        {
            var context = XmlUlmContext.Create();
            context.Ulm.AddMessage(MessageTypes.DenialMessageTypeList);
            var types = context.Ulm.AddItem("DENIAL_MESSAGE_TYPES");
            foreach (DenialCategory category in Enum.GetValues(typeof(DenialCategory)).Cast<DenialCategory>().Distinct())
            {
                types.AddItem("TYPE").SetAttribute("id", ((int)category).ToString()).SetAttribute("name", category.ToString());
            }
            return context.AsString();
        }

        /// <summary>The same reply with the type of its first MESSAGE replaced.</summary>
        public static string ReplaceMessageType(string xml, MessageTypes messageType)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var message = (XmlElement)doc.GetElementsByTagName(MessageName)[0];
            message?.SetAttribute(TypeAttribute, messageType.ToString());
            return doc.OuterXml;
        }
    }
}
