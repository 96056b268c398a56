/*
 * Runs one request–reply exchange with the radar for each subcommand. Each static entry point
 * creates a handler for the given address and port and attaches two SockServer events. It then
 * starts Connect and the request on separate thread-pool tasks and blocks on WaitUntilDone with a
 * five-second span. OnMessageProcessed waits for the reply carrying the matching command, decodes
 * its RawData, prints the result and sets IsComplete. OnMessageReceived prints the header of other
 * traffic, except ScanNms and Acknowledge. Both events are attached before the tasks start, so an
 * early reply still finds a subscriber.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Tungsten.RadarNavigationUtilities.Shared;
using Tungsten.RadarUtilities.Common.Shared;


namespace Tungsten.RadarNavigationUtilities.Radar
{
    public class RadarTcpDataHandler : RadarTcpDataHandlerBase
    {
        public RadarTcpDataHandler(string address, ushort port) : base(address, port)
        {
        }

        public static void SetThreshold(SetThresholdOptions options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);
            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.SetThreshold  && handler.SockServer != null)
                {
                    // Reads the echoed threshold from the first two payload bytes with
                    // BitConverter in host byte order, without the network-order conversion that
                    // the configuration payloads go through.
                    Int16 threshold = BitConverter.ToInt16(a.Message.RawData.Span.Slice(0, Marshal.SizeOf<Int16>()));
                    Console.WriteLine($"Threshold Set Successfully: " + threshold);
                    handler.IsComplete = true;
                }
            };
            // This event only prints headers. Completion is set only in OnMessageProcessed, so
            // nothing printed here ends the wait.
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };

            // Connect and the request start together, so this code sets no order between them.
            // Task.WaitAll blocks on the task WaitUntilDone returns, which is given the handler
            // and a five-second TimeSpan.
            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.SetThreshold(options.Threshold)) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));


        }
        public static void SetRange(SetRangeOptions options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);

            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.SetRangeGainOffset && handler.SockServer != null)
                {
                    // The reply carries gain and offset as two consecutive 4-byte floats at
                    // offsets 0 and 4, in host byte order. Both are printed so the caller sees the
                    // values the radar accepted.
                    Single gain = BitConverter.ToSingle(a.Message.RawData.Span.Slice(0, Marshal.SizeOf<Single>()));
                    Single offset = BitConverter.ToSingle(a.Message.RawData.Span.Slice(Marshal.SizeOf<Single>(), Marshal.SizeOf<Single>()));
                    Console.WriteLine(String.Format("Range Gain and Offset Set Successfully: Gain:{0} and Offset:{1}", gain, offset));
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                    if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };

            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.SetRange(options.Gain, options.Offset)) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0,0,5)));

        }
        public static void SetBinsToOperateOn(SetBinOperationOptions options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);

            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.SetBinsOperationSettings && handler.SockServer != null)
                {
                    // The reply holds one byte for the bin count and a 16-bit minimum bin at
                    // offset 1. Example: bytes 0A 32 00 on a little-endian host print 10 bins
                    // starting at 50.
                    Byte bins = a.Message.RawData.Span.Slice(0, Marshal.SizeOf<Byte>())[0];
                    UInt16 minBin = BitConverter.ToUInt16(a.Message.RawData.Span.Slice(Marshal.SizeOf<Byte>(), Marshal.SizeOf<UInt16>()));
                    Console.WriteLine(String.Format("Bins To Operate On: Operate On {0} Bins starting at {1}", bins, minBin));
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };

            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.SetBinsToOperateOn(options.Bins, options.MinBin)) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));

        }

        public static void GetAccelerometerData(Options options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);

            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.GetAccerometerData && handler.SockServer != null)
                {
                    // AsRef reinterprets the payload bytes as an AccelerometerData, so the payload
                    // must follow that type's field layout. Its four fields are then printed.
                    AccelerometerData data = MemoryMarshaller.AsRef<AccelerometerData>(a.Message.RawData.Span);
                    Console.WriteLine(String.Format("Accelerometer Data: Local Noise: {0} ; Impacts in Second: {1}; Average Peak Amplitude: {2}; Max Peak Amplitude: {3}", data.LocalNoiseSum, data.NumberOfImpactsInLastSecond, data.AveragePeakAmplitude, data.MaxPeakAmplitude));
                    // done no need for another loop.
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };

            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.AccelerometerData()) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));
        }
        public static void GetNavigationAlarms(Options options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);

            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.GetNavigationAlarmData && handler.SockServer != null)
                {
                    byte alarms = a.Message.RawData.Span.ToArray()[0];
                    handler.LogMessage($"");
                    handler.LogMessage($"Navigation Alarms Received");
                    handler.LogMessage($"-------------------------");
                    // The format specifier X prints the raw mask in hexadecimal, for example A for
                    // 0x0A.
                    handler.LogMessage($"{alarms:X}");
                    var dictionary = AlarmClassificationHelper.NavigationAlarmClassificationDictionary;
                    // Tests only bits 1 through 6 (masks 2, 4, 8, 16, 32, 64); bits 0 and 7 are
                    // never reported. Example: 0x0A sets bits 1 and 3, so Alarm 1 and Alarm 3
                    // print True. Each mask is also the dictionary key, and the indexer throws if
                    // a key is missing.
                    for (int i = 1; i <= 6; i++)
                    {
                        handler.LogMessage($"Alarm {i}: {(alarms & (1 << i)) > 0} / {dictionary[(Int16)(1 << i)]}");
                    }
                    handler.LogMessage($"-------------------------");
                    handler.LogMessage($"");
                    // done no need for another loop.
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };
            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.NavigationData()) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));
        }


        public static void GetNavigationConfiguration(ConfigurationOptions options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);
            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.GetNavigationConfiguration)
                {
                    // The entire payload uses the NavigationConfiguration binary layout and is
                    // decoded in one call. ToJson(...).Result blocks on the conversion, which runs
                    // once for the console and once for the file.
                    var cfg = NavigationConfiguration.FromBytes(a.Message.RawData.Span);

                    handler.LogMessage(
                        $"");
                    handler.LogMessage(
                        $"Received Navigation Configuration");
                    handler.LogMessage(
                        $"------------------------------------");
                    handler.LogMessage($"{cfg.ToJson().Result}");
                    handler.LogMessage(
                        $"------------------------------------");
                    handler.LogMessage(
                        $"");
                    // With no File, the configuration is only printed. Otherwise WriteAllText
                    // replaces any existing file at that path.
                    if (options.File != null)
                    {
                        File.WriteAllText(options.File.FullName, cfg.ToJson().Result);
                        handler.LogMessage($"Configuration written to {options.File.FullName}");
                    }

                    // done no need for another loop.
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };
            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.GetNavigationConfiguration()) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));
        }


        public static void UploadConfiguration(ConfigurationOptions options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);

            // With no File, nothing is read or sent, no tasks start and the method returns without
            // printing anything.
            if (options.File != null)
            {
                // File.ReadAllText throws on a missing or unreadable file, and that exception
                // leaves the method before any network task starts.
                var json = File.ReadAllText(options.File.FullName);
                var configuration = json.FromJsonString<NavigationConfiguration>();

                handler.SockServer.OnMessageProcessed += (sender, a) =>
                {
                    // Any processed message with this command counts as success. Its payload is
                    // not inspected.
                    if (a.Message.Header.Command == OperatingCommands.SetNavigationConfiguration)
                    {
                        handler.LogMessage($"");
                        handler.LogMessage($"Navigation Configuration Uploaded Successfully");
                        handler.LogMessage($"");
                        // done no need for another loop.
                        handler.IsComplete = true;
                    }
                };
                handler.SockServer.OnMessageReceived += (sender, header) =>
                {
                    if (header.Command == OperatingCommands.ScanNms)
                    {
                        // do nothing as these messages are noisy
                    }
                    else if (header.Command == OperatingCommands.Acknowledge)
                    {
                        // not displaying acks - too noisy
                    }
                    else
                    {
                        // for the moment, just show header
                        Console.WriteLine(header);
                    }
                };
                var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.UploadNavigationConfiguration(configuration)) };
                Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));

            }


        }
        public static void SetNavigationSettings(SetNavigationSettingsOptions options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);
            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.SetNavigationSettings && handler.SockServer != null)
                {
                    // The reply is 12 bytes: bins (UInt16 at offset 0), minimum bin (UInt16 at 2),
                    // threshold (float at 4) and maximum peaks (UInt32 at 8), all in host byte
                    // order. Only a success line is printed.
                    UInt16 bins = BitConverter.ToUInt16(a.Message.RawData.Span.Slice(0, 2));
                    UInt16 minBin = BitConverter.ToUInt16(a.Message.RawData.Span.Slice(2, 2));
                    Single threshold = BitConverter.ToSingle(a.Message.RawData.Span.Slice(4, 4));
                    UInt32 maxpeaks = BitConverter.ToUInt32(a.Message.RawData.Span.Slice(8, 4));
                    Console.WriteLine($"Navigation Settings Set Successfully");
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };


            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.SetNavigationParameters(options.Bins, options.MinBin, options.Threshold, options.MaxPeaks)) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));
        }

        public static void GetNavigationSettings(Options options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);
            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.GetNavigationSettings && handler.SockServer != null)
                {
                    // Uses the same 12-byte layout as the SetNavigationSettings reply. A payload
                    // shorter than 12 bytes makes Slice throw inside the callback.
                    UInt16 bins = BitConverter.ToUInt16(a.Message.RawData.Span.Slice(0, 2));
                    UInt16 minBin = BitConverter.ToUInt16(a.Message.RawData.Span.Slice(2, 2));
                    Single threshold = BitConverter.ToSingle(a.Message.RawData.Span.Slice(4, 4));
                    UInt32 maxpeaks = BitConverter.ToUInt32(a.Message.RawData.Span.Slice(8, 4));

                    handler.LogMessage($"");
                    handler.LogMessage($"Received Navigation Settings");
                    handler.LogMessage($"------------------------------------");
                    handler.LogMessage($"Bins to Operate On: {bins}");
                    handler.LogMessage($"Min Bin to Operate On: {minBin}");
                    handler.LogMessage($"Threshold to Find Peaks: {threshold}");
                    handler.LogMessage($"Max Peaks to Find: {maxpeaks}");
                    handler.LogMessage($"------------------------------------");
                    handler.LogMessage($"");

                    // done no need for another loop.
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };
            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.GetNavigationSettings()) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));
        }


        public static void SetBufferMode(SetBufferModeOptions options)
        {
            RadarTcpDataHandler handler = new RadarTcpDataHandler(options.IPAddress, options.Port);
            handler.SockServer.OnMessageProcessed += (sender, a) =>
            {
                if (a.Message.Header.Command == OperatingCommands.SetBufferMode && handler.SockServer != null)
                {
                    // The reply holds the mode byte at offset 0 and the length in bytes 1–2; the
                    // range 1..3 copies exactly those two bytes. The printed mode comes from
                    // options.Mode, the requested value, while the length comes from the reply.
                    Byte mode = a.Message.RawData.Span.ToArray()[0];
                    UInt16 length = BitConverter.ToUInt16(a.Message.RawData.Span.ToArray()[1..3]);
                    handler.LogMessage($"");
                    handler.LogMessage($"Buffer Mode Set Successfully. Mode = {options.Mode}, Length = {length}");
                    handler.LogMessage($"");
                    handler.IsComplete = true;
                }
            };
            handler.SockServer.OnMessageReceived += (sender, header) =>
            {
                if (header.Command == OperatingCommands.ScanNms)
                {
                    // do nothing as these messages are noisy
                }
                else if (header.Command == OperatingCommands.Acknowledge)
                {
                    // not displaying acks - too noisy
                }
                else
                {
                    // for the moment, just show header
                    Console.WriteLine(header);
                }
            };


            // Sends the mode as the BufferMode enum, whose underlying type is byte, along with the
            // 16-bit buffer length.
            var tasksh = new List<Task> { Task.Run(() => { handler.Connect(); }), Task.Run(() => handler.SetBufferMode(options.Mode, options.Length)) };
            Task.WaitAll(WaitUntilDone(handler, new TimeSpan(0, 0, 5)));
        }
    }
}
