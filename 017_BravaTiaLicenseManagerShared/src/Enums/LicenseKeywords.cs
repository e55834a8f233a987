using BravaTia.LicenseManager.Shared.Domain;

namespace BravaTia.LicenseManager.Shared.Enums
{
    /// <summary>
    /// Represents available license file keywords
    /// </summary>
    public enum LicenseKeywords
    {
        /// <summary>
        /// Server section
        /// </summary>
        LM_SERVER,

        /// <summary>
        /// Represent single Feature within <b>LicenseFile</b> with it's corresponding parameters
        /// </summary>
        FEATURE,

        /// <summary>
        /// Represent vendor defined parameters within <b>LicenseFile</b> with it's corresponding parameters
        /// </summary>
        VENDOR_DEFINED,

        /// <summary>
        /// Every keyword is matched by its enum name through ToString(), so renaming a member
        /// changes the text it looks for.
        /// </summary>
        LM_OPTIONS_FILE,

        /// <summary>
        /// Server line keywords read by the licence engine: <c>SERVER|PORT_HOST host mac</c>
        /// </summary>
        SERVER,
        PORT_HOST
    }
}
