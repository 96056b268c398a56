namespace Tungsten.RadarUtilities.Common.Shared
{
    /// <summary>
    /// Levels that SimpleConsoleLogger colours its lines by.
    /// </summary>
    public enum LoggingLevel
    {
        Debug,
        Trace,
        Info,
        Audit,
        Error
    }
}
