/*
 * Bound command-line values naming the target device, its key directory and quiet mode, plus a
 * board-test flag.
 */
namespace Tungsten.RadarUtilities.Common.Shared;

public class RadarOptions
{
    public string IPAddress { get; set; }
    public DirectoryInfo PrivateKeys { get; set; }
    public bool Quiet { get; set; }
}

public class BoardTestToggleOptions : RadarOptions
{
    public bool On { get; set; }
}
