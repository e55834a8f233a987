/*
 * Builds SQL text by plain placeholder substitution before handing it to NHibernate, and declares
 * the mapping attributes that MultipleCustomizedConvention reads. Each NameValue key in the format
 * is replaced by its value, in the dictionary's enumeration order.
 */
using NHibernate;
using System.Collections.Generic;
using System.Text;

namespace BravaTia.Server.DAL
{
    public static class FormatExtensions
    {
        public static ISQLQuery CreateSQLQueryFormat(this ISession session, string format, NameValue args)
        {
            return session.CreateSQLQuery(format.Replace(args));
        }

        public static ISQLQuery CreateSQLQueryFormat(this ISession session, StringBuilder format, NameValue args)
        {
            return session.CreateSQLQuery(format.Replace(args).ToString());
        }

        /// <summary>
        /// Replacements chain, so a value containing a later key is itself replaced. A null
        /// dictionary returns the format unchanged. For example, {"{T}": "ORDERS"} turns "select *
        /// from {T}" into "select * from ORDERS".
        /// </summary>
        public static string Replace(this string format, NameValue replace)
        {
            if (replace != null)
            {
                foreach (var item in replace)
                {
                    if (!item.Key.Equals(item.Value))
                    {
                        format = format.Replace(item.Key, item.Value);
                    }
                }
            }

            return format;
        }

        /// <summary>
        /// Unlike the string overload, this edits the passed builder in place and returns that same
        /// instance.
        /// </summary>
        public static StringBuilder Replace(this StringBuilder format, NameValue replace)
        {
            if (replace != null)
            {
                foreach (var item in replace)
                {
                    if (!item.Key.Equals(item.Value))
                    {
                        format.Replace(item.Key, item.Value);
                    }
                }
            }

            return format;
        }
    }

    public class NameValue : Dictionary<string, string>
    { }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class StringLengthAttribute : System.Attribute
    {
        /// <summary>
        /// Column length that MultipleCustomizedConvention applies when the property's column has
        /// no explicit length.
        /// </summary>
        public int Len;
        public StringLengthAttribute(int len)
        {
            this.Len = len;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class NotNullAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class NullableAttribute : System.Attribute
    {
    }
}
