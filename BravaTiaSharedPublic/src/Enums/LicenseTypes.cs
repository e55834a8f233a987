/*
 * Values are stored by name, but aliases share numbers, so writing a value back out gives one of
 * its aliases rather than the name that was parsed. For example, "Concurrent" and "NORMAL" both
 * parse to Floating, which is 1, and None, Other and Not_specified all parse to 0.
 */
namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// License type of a feature or session. Stored by name (LICENSE_TYPE) and parsed from agent XML.
    /// </summary>
    public enum LicenseTypes
    {
        None = Unknown,
        Unknown = 0,
        Not_specified = Unknown,
        Other = Unknown,
        FLOATING = Floating,
        LT_FLOATING = Floating,
        Network = Floating,
        Concurrent = Floating,
        NORMAL = Floating,
        Floating = 1,
        FlexLm = Floating,
        Nodelocked = NodeLocked,
        Nodelock = NodeLocked,
        Node = NodeLocked,
        NodeLocked = 2,
        Node_locked_Subscription = 3,
        StandAlone = 4,
        HostBased = 5,
        UserBased = 6,
        ConcurrentPerUser = 7,
        DevicesPerFlexLicense = 8,
        Uncounted = 9,
        Post = 10,
        SingleUserAccess = 11,
        Token = 12,
        Named = NamedUser,
        NamedUser = 13,
        ConcurrentNamedUser = 14,
        CLOUD = 15,
        Commercial = 16,
        Local = 17,
        LocalByConsumption = 18,
        PackageParent = 19,
        PackageComponent = 20,
        NoLimit = 21,
        UsagesControl = 22,
        /// <summary>
        /// This refers forward to Unmanaged (23); C# allows that.
        /// </summary>
        UnmanagedProcess = Unmanaged,
        Unmanaged = 23,
        // filter value: every type
        Any = 24,
        NetworkUsers = 25,
    }
}
