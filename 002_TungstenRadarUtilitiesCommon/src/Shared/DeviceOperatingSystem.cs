namespace Tungsten.RadarUtilities.Common.Shared
{
    /// <summary>
    /// The unit's OS, read from /etc/os-version on Connect; Unknown until then.
    /// </summary>
    public enum DeviceOperatingSystem
    {
        Unknown,
        Orca,
        NavOS,
        NavOS64
    }
}
