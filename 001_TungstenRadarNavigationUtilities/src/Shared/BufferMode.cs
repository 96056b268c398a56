/*
 * Names the byte-valued buffer modes that the --mode option accepts.
 */
using Tungsten.RadarNavigationUtilities.Radar;

namespace Tungsten.RadarNavigationUtilities.Shared
{
    public enum BufferMode : byte
    { 
        Off = 0,
        Average = 1,
        Max = 2
    }

}
