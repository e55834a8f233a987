namespace BravaTia.LicenseManager.MitaRex.Enums
{
    /// <summary>
    /// Implicit numbering depends on order, so inserting a member shifts every later value.
    /// </summary>
    public enum BravaTiaFeatures
    {
        VENDORS,
        USERS,
        Number_of_Ports,
        DB_Firebird,
        DB_SQL_Server,
        DB_Oracle,
        DB_MySQL,
        Projects_Billing,
        Groups_Billing,
        Roles_Based_Security,
        LDAP_Group_Synchronization,
        Alerts,
        FLEXlm_Option_File_Management,
        /// <summary>
        /// Explicit values leave gaps: 13-16, 19 and 21 are unassigned. Actual_Usage is 17,
        /// Read_License_File 18, and TokenFlex 28.
        /// </summary>
        Actual_Usage = 17,
        Read_License_File,
        Number_Of_Unmanaged_Processes = 20,
        Multiple_Pool_Vendor = 22,
        Router,
        Reports_Scheduler,
        Custom_Commands,
        Active_Agent,
        License_Usage_Monitoring,
        TokenFlex
    }
}
