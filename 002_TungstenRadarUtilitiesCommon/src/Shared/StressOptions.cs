/*
 * Adds a Licence file property to the shared radar options.
 */
using System.IO;

namespace Tungsten.RadarUtilities.Common.Shared;

public class StressOptions : RadarOptions
{
    public FileInfo Licence { get; set; }
}
