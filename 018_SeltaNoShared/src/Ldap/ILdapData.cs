/*
 * Contract for reading one LDAP directory object: its path, name, class and attribute values by
 * name.
 */
using System;

namespace SeltaNo.Shared.Ldap
{
    public interface ILdapData
    {
        string Path { get; }

        string Name { get; }

        string SchemaClass { get; }

        bool IsSchema(string schemaName);

        string[] GetValues(string name);

      
        Guid? Guid { get; }

    }
}
