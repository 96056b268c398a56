/*
 * Binds the --file option of fpgafileupdate and flashfpga onto shared radar options.
 */
using System.IO;

namespace Tungsten.RadarUtilities.Common.Shared
{
    public class FPGAFileUpdateOptions : RadarOptions
    {
        public FileInfo File { get; set; }
    }
}
