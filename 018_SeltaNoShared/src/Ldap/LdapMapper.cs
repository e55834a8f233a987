/*
 * Turns attribute values read through System.DirectoryServices into strings, from either search
 * results (ResultPropertyCollection) or directory entries (PropertyCollection). Every value goes
 * through MapValue, so binary data comes back as GUID, SID or Base64 text. GetAttributeValues
 * reads one attribute and returns an empty array when it is absent. ConvertToDictionary maps all
 * attributes by name, ignoring case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace SeltaNo.Shared.Ldap
{
    public class LdapMapper
    {
        public string[] GetAttributeValues(ResultPropertyCollection properties, string name)
        {
            if (properties.Contains(name))
            {
                ResultPropertyValueCollection resultPropertyValueCollection = properties[name];

                var ret = new string[resultPropertyValueCollection.Count];
                for (int i = 0; i < ret.Length; i++)
                {
                    ret[i] = MapValue(resultPropertyValueCollection[i]);
                }

                return ret;
            }

            return new string[0];
        }

        public string[] GetAttributeValues(PropertyCollection properties, string name)
        {
            if (properties.Contains(name))
            {
                PropertyValueCollection resultPropertyValueCollection = properties[name];

                var ret = new string[resultPropertyValueCollection.Count];
                for (int i = 0; i < ret.Length; i++)
                {
                    ret[i] = MapValue(resultPropertyValueCollection[i]);
                }

                return ret;
            }

            return new string[0];
        }


        public Dictionary<string, string[]> ConvertToDictionary(ResultPropertyCollection resultPropertyCollection)
        {
            // Keys ignore case, so objectGUID and objectguid reach the same entry. Add throws if
            // two property names are equal ignoring case.
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            if (resultPropertyCollection?.PropertyNames == null)
            {
                
                return result;
            }

            foreach (string propertyName in resultPropertyCollection.PropertyNames)
            {
                ResultPropertyValueCollection values = resultPropertyCollection[propertyName];
                result.Add(propertyName, values.Cast<object>().Select(MapValue).ToArray());
            }

            return result;
        }

        /// <summary>
        /// For byte arrays the order of attempts decides the result. The Guid constructor accepts
        /// exactly 16 bytes, so any 16-byte value, a two-subauthority SID included, becomes GUID
        /// text. Other lengths go to the SID parser, and bytes that fail both are returned as
        /// Base64.
        /// </summary>
        private string MapValue(object o)
        {
            if (o is byte[] valueBytes)
            {
                try
                {
                    var g = new Guid(valueBytes);
                    return g.ToString();
                }
                catch { }

                try
                {
                    // SecurityIdentifier throws when the bytes are not a valid binary SID, which
                    // sends control on to the Base64 fallback.
                    var s = new SecurityIdentifier(valueBytes, 0);
                    return s.Value;
                }
                catch { }

                return Convert.ToBase64String(valueBytes);


            }

            // Non-binary values use their ToString, and null maps to an empty string.
            return o?.ToString() ?? "";
        }

        /// <summary>
        /// Works like the ResultPropertyCollection overload, but reads a directory entry's own
        /// property cache.
        /// </summary>
        public IDictionary<string, string[]> ConvertToDictionary(PropertyCollection resultPropertyCollection)
        {
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            if (resultPropertyCollection?.PropertyNames == null)
            {
                return result;
            }

            foreach (string propertyName in resultPropertyCollection.PropertyNames)
            {
                PropertyValueCollection values = resultPropertyCollection[propertyName];
                result.Add(propertyName, values.Cast<object>().Select(MapValue).ToArray());
            }

            return result;
        }
    }
}
