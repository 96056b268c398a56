/*
 * Receives the getlogs --directory value, the output folder passed to DownloadLogs.
 */
using System.IO;

namespace Tungsten.RadarUtilities.Common.Shared
{
    public class GetLogsOptions : RadarOptions
    {
        public DirectoryInfo Directory { get; set; }
    }
}
