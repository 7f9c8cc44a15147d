namespace CytaVel
{
    /// <summary>
    /// Build constants: the program's name and version, and the log switch.
    /// </summary>
    public static class SoftwareSettings
    {
        public static readonly string G_name = "CytaVel";
        public static readonly string G_ver = "1.0.0";
        // Packed yyyymmdd.
        public static readonly uint G_verDate = 20261213;
        // Writes a log file to the temp folder when set.
        public static bool G_EnableLog = false;
    }
}
