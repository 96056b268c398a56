using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Tungsten.RadarNavigationUtilities.Radar
{
    /// <summary>
    /// The command byte that starts every message to and from the radar.
    /// </summary>
    public enum OperatingCommands : byte
    {
        SetThreshold = 1,
        SetRangeGainOffset = 2,
        SetBinsOperationSettings = 3,
        GetAccerometerData = 4,
        GetNavigationAlarmData = 5,
        GetNavigationConfiguration = 6,
        SetNavigationConfiguration = 7,
        SetNavigationSettings = 8,
        GetNavigationSettings = 9,
        SetBufferMode = 10,
        ScanNms = 11,
        Acknowledge = 12
    }

    /// <summary>
    /// The accelerometer reply, in host byte order with no padding (10 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AccelerometerData
    {
        public UInt32 LocalNoiseSum;
        public UInt16 NumberOfImpactsInLastSecond;
        public UInt16 AveragePeakAmplitude;
        public UInt16 MaxPeakAmplitude;
    }

    public static class MemoryMarshaller
    {
        public static ref T AsRef<T>(Span<byte> data) where T : struct => ref MemoryMarshal.AsRef<T>(data);
    }

    /// <summary>
    /// Alarm bit n of the navigation alarm byte is raised by the area rule with Id n.
    /// </summary>
    public static class AlarmClassificationHelper
    {
        public static Dictionary<Int16, string> NavigationAlarmClassificationDictionary { get; } = new Dictionary<Int16, string>()
        {
            { 1 << 1, "Area Rule 1" },
            { 1 << 2, "Area Rule 2" },
            { 1 << 3, "Area Rule 3" },
            { 1 << 4, "Area Rule 4" },
            { 1 << 5, "Area Rule 5" },
            { 1 << 6, "Area Rule 6" }
        };
    }
}
