/*
 * How an entity came to exist, with explicit values from Unknown at 0 to Router at 11.
 */
namespace BravaTia.Server.Enums
{
    public enum EntityCreationSource
    {
        Unknown = 0,
        LicenseUsage = 1,
        LDAP = 2,
        CSV = 3,
        ManualEditing = 4,
        OptionFile = 5,
        System = 6,
        Agent = 7,
        PersonalSettings = 8,
        OldVersion = 9,
        ProjectToSessionAssignment = 10,
		Router = 11
    }
}
