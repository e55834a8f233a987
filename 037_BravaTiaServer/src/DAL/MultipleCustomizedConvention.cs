/*
 * Fluent NHibernate convention that sets column length and nullability for each mapped property
 * from its type and from the StringLength, Nullable and NotNull attributes. It also names foreign
 * keys for many-to-one, one-to-many and many-to-many mappings. Each generated key name passes
 * through ValidateName, which shortens it to at most 30 characters.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Instances;
using FluentNHibernate.Conventions.Inspections;

namespace BravaTia.Server.DAL
{
    public class MultipleCustomizedConvention : IPropertyConvention, IHasManyConvention, IHasManyToManyConvention, IReferenceConvention
    {
        public void Apply(IPropertyInstance instance)
        {
            var computationResult = instance.Property.PropertyType;
            if (computationResult.Name == "String" || computationResult.Name == "Byte[]")
            {
                var e = instance.Columns.GetEnumerator();
                e.MoveNext();
                // Only the first column is checked, and a length already set on it is kept.
                // Strings default to MapConstants.LongStr (255) and byte arrays to Int32.MaxValue,
                // unless a StringLength attribute supplies its Len.
                if (e.Current.Length == 0)
                {
                    var len = computationResult.Name == "String" ? MapConstants.LongStr : Int32.MaxValue;

                    if (instance.Property.MemberInfo != null)
                    {
                        var attrs = instance.Property.MemberInfo.GetCustomAttributes(typeof(StringLengthAttribute), false);
                        if (attrs.Length != 0)
                        {
                            len = ((StringLengthAttribute)attrs[0]).Len;
                        }
                    }
                    instance.Length(len);
                }
            }

            // Any type other than Nullable<T> and string, byte arrays included, becomes NOT NULL
            // unless it is marked [Nullable]. Strings and Nullable<T> are forced NOT NULL only by
            // [NotNull]; otherwise the convention sets nothing for them.
            if (Nullable.GetUnderlyingType(computationResult) == null && computationResult.Name != "String")
            {
                var bNullable = false;
                if (instance.Property.MemberInfo != null)
                {
                    var attrs = instance.Property.MemberInfo.GetCustomAttributes(typeof(NullableAttribute), false);
                    if (attrs.Length != 0)
                    {
                        bNullable =  true;
                    }
                }

                if (bNullable)
                {
                    instance.Nullable();
                }
                else
                {
                    instance.Not.Nullable();
                }
                return;
            }

            if (instance.Property.MemberInfo != null)
            {
                var attrs = instance.Property.MemberInfo.GetCustomAttributes(typeof(NotNullAttribute), false);
                if (attrs.Length != 0)
                {
                    instance.Not.Nullable();
                }
            }
        }


        public void Apply(IManyToOneInstance instance)
        {
            instance.ForeignKey(ValidateName(
                string.Format("FK_MtO_{0}_{1}", instance.EntityType.Name, instance.Property.Name)));
        }

        /// <summary>
        /// Here and in the many-to-many key, the member name comes before the entity name, the
        /// reverse of the many-to-one order.
        /// </summary>
        public void Apply(IOneToManyCollectionInstance instance)
        {
            instance.Key
                .ForeignKey(ValidateName(
                    string.Format("FK_OtM_{0}_{1}", instance.Member.Name, instance.EntityType.Name)));
        }

        public void Apply(IManyToManyCollectionInstance instance)
        {
            instance.Key
                .ForeignKey(ValidateName(
                    string.Format("FK_MtM_{0}_{1}", instance.Member.Name, instance.EntityType.Name)));
        }

        /// <summary>
        /// Keeps the first eight characters, then drops lowercase a, o, u, i and e from the rest,
        /// except at its first and last character, then cuts the result to 30. For example,
        /// FK_OtM_Attachments_DocumentVersion (34 characters) becomes FK_OtM_Attchmnts_DcmntVrsn
        /// (26).
        /// </summary>
        private string ValidateName(string name)
        {
            if (name.Length > 30)
            {
                name = name.Substring(0, 8) + Regex.Replace(name.Substring(8), "(?<!^)[aouie](?!$)", "");
            }
            return name.Length > 30 ? name.Substring(0, 30) : name;
        }
    }
}
