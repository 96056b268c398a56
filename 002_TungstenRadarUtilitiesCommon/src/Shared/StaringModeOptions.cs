/*
 * Carries the staringmode --on flag, passed to RunStaringMode, plus shared radar options.
 */
namespace Tungsten.RadarUtilities.Common.Shared
{
    public class StaringModeOptions : RadarOptions
    {
        public bool On { get; set; }
    }
}
