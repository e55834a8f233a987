namespace Server.Installer.Bootstrapper.Enums
{
    /// <summary>
    /// Defines the type of unit for space on the disk
    /// </summary>
    public enum DiskSizeUnit
    {
        /// <summary>
        /// Each unit is 1024 times the one before it when used for scaling sizes.
        /// </summary>
        Bytes,
        KiloBytes,
        MegaBytes,
        GigaBytes,
        TeraBytes
    }
}
