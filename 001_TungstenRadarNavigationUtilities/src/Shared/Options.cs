/*
 * Option bags that the command-line binder fills by matching option names to property names. Each
 * subclass adds the fields that one handler reads. The property initializers mirror the defaults
 * declared in Program, and unset fields such as Threshold and Mode stay at zero.
 */
using System;
using System.IO;

namespace Tungsten.RadarNavigationUtilities.Shared
{
    public class Options
    {
        public string IPAddress { get; set; } = "192.168.0.1";
        public ushort Port { get; set; } = 6317;
    }
    public class SetRangeOptions : Options
    {
        public float Gain { get; set; } = 1.0f;
        public float Offset { get; set; } = -0.345f;
    }
    public class SetThresholdOptions : Options
    {
        public ushort Threshold { get; set; }
    }
    public class SetBinOperationOptions : Options
    {
        public Byte Bins { get; set; } = 10;
        public ushort MinBin { get; set; } = 50;
    }

    public class SetBufferModeOptions : Options 
    {
        public BufferMode Mode { get; set; }
        public ushort Length { get; set; } = 10;
    }

    public class ConfigurationOptions : Options
    {
        /// <summary>
        /// Null means no file was given. Uploading then does nothing, and downloading only prints
        /// the configuration.
        /// </summary>
        public FileInfo? File { get; set; }
    }

    public class SetNavigationSettingsOptions : Options
    {
        public ushort Bins { get; set; } = 10;
        public ushort MinBin { get; set; } = 50;
        public float Threshold { get; set; } = 0;
        public uint MaxPeaks { get; set; } = 10;
    }

}
