/*
 * Binds --file and --reboot; other file-upload commands reuse it without Reboot.
 */
using System.IO;

namespace Tungsten.RadarUtilities.Common.Shared
{
    public class UpgradeOptions : RadarOptions
    {
        public FileInfo File { get; set; }

        public bool Reboot { get; set; }
    }
}
