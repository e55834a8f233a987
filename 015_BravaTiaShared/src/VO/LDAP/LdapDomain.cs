/*
 * Holds one LDAP domain's connection settings and its sync definitions, and can copy itself,
 * compare its sync list with another and render itself as an ADDOMAINCONFIG XML element. Clone
 * builds a fresh instance and fills its constructor-created list with each source definition's
 * Clone result. GetXmlElement writes each setting as an attribute and, unless told otherwise,
 * appends one child element per sync definition.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using log4net;
using BravaTia.Shared.Enums;


namespace BravaTia.Shared.VO.LDAP
{
    public class LdapDomain : ICloneable
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public int Id { get; set; }
        public string DomainName { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public LDAPServers ServerType { get; set; }
        public IList<LdapSyncDefinition> SyncDefinitions { get; set; }
        public bool LdapOverSSL { get; set; }

        /// <summary>
        /// Init on a clone relies on this being a List: it casts SyncDefinitions with as and calls
        /// AddRange on the result.
        /// </summary>
        public LdapDomain()
        {
            SyncDefinitions = new List<LdapSyncDefinition>();
        }

        #region ICloneable Members

        public object Clone()
        {
            var cloned = new LdapDomain();
            
            cloned.Init(this);

            return cloned;
        }

        /// <summary>
        /// Copies every scalar setting by assignment, including Password as stored, then fills this
        /// instance's list from the source's; the source list must not be null, since Select is
        /// called on it.
        /// </summary>
        private void Init(LdapDomain ldapDomain)
        {
            this.Id = ldapDomain.Id;
            this.DomainName = ldapDomain.DomainName;
            this.User = ldapDomain.User;
            this.Password = ldapDomain.Password;
            this.ServerType = ldapDomain.ServerType;
            this.LdapOverSSL = ldapDomain.LdapOverSSL;
            this.cloneSyncDefList(ldapDomain.SyncDefinitions, this.SyncDefinitions as List<LdapSyncDefinition>);
        }

        private void cloneSyncDefList(IList<LdapSyncDefinition> source, List<LdapSyncDefinition> dest)
        {
            dest.AddRange((IEnumerable<LdapSyncDefinition>)source.Select(item => (LdapSyncDefinition)item.Clone()).ToList());
        }

        /// <summary>
        /// True when each definition in this list has an equal one in second under
        /// LdapSyncDefinitionComparer; entries present only in second do not make it false. If the
        /// comparison throws, the error is logged and true is returned.
        /// </summary>
        public bool SameSyncDefList(IList<LdapSyncDefinition> second)
        {
            bool ret = true;
            try
            {
                IList<LdapSyncDefinition> res = this.SyncDefinitions.Except(second, new LdapSyncDefinitionComparer()).ToList();

                if (res != null && res.Count > 0)
                {
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking sync differences",ex);
            }

            return ret;
        }
        #endregion

        #region API, XML

        /// <summary>
        /// A null DomainName or User is written as an empty attribute, and the password attribute
        /// always holds cTripleDES.Encrypt output, of the trimmed password or of an empty string.
        /// Pass addallSync false to emit the domain element without sync children.
        /// </summary>
        public XmlElement GetXmlElement(XmlDocument doc,bool addallSync = true)
        {
            XmlElement xml = doc.CreateElement("ADDOMAINCONFIG");
            xml.SetAttribute("id", Id.ToString().Trim());
            if (DomainName != null)
            {
                xml.SetAttribute("domain", DomainName.Trim());
            }
            else
            {
                xml.SetAttribute("domain", "");
            }

            if (User != null)
            {
                xml.SetAttribute("user_name", User.Trim());
            }
            else
            {
                xml.SetAttribute("user_name", "");
            }

            if (Password != null)
            {
                xml.SetAttribute("password", cTripleDES.Encrypt(Password.Trim()));
            }
            else
            {
                xml.SetAttribute("password", cTripleDES.Encrypt(""));
            }
            

            xml.SetAttribute("ldap_server", ServerType.ToString());
            // LDAPS must be sent to core unencrypted
            xml.SetAttribute("ldaps", LdapOverSSL.ToString());

            if (addallSync)
            {
                foreach (LdapSyncDefinition syncDef in SyncDefinitions)
                {
                    XmlElement syncChild = syncDef.GetXmlElement(doc);
                    xml.AppendChild(syncChild);
                }
            }
            
            return xml;
        }
        #endregion

        public string Protocol
        {
            get { return "LDAP"; }
        }
    }
}
