/*
 * Frames radar messages over one TCP connection and offers typed requests on top of it.
 * RadarTcpDataHandlerBase owns a RadarTcpConnection, and each request method packs its payload
 * with BitConverter and passes it to Send. Connect flushes any queued messages under the same lock
 * that Send uses, then starts a background read loop. The loop splits the incoming bytes into
 * frames and raises OnMessageReceived and then OnMessageProcessed for each one. Callers set
 * IsComplete from those events and poll it with WaitUntilDone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Tungsten.RadarNavigationUtilities.Shared;
using Tungsten.RadarUtilities.Common.Shared;
using Tungsten.SDK.Common.Extensions;

namespace Tungsten.RadarNavigationUtilities.Radar
{
    /// <summary>
    /// A message's header: the command byte and the payload length that follow it on the wire.
    /// </summary>
    public class RadarMessageHeader
    {
        public OperatingCommands Command { get; set; }
        public UInt32 Length { get; set; }

        public override string ToString() => $"Message [{Command}] Length [{Length}]";
    }

    public class RadarMessage
    {
        public RadarMessage(RadarMessageHeader header, Memory<byte> rawData)
        {
            Header = header;
            RawData = rawData;
        }

        public RadarMessageHeader Header { get; }
        public Memory<byte> RawData { get; }
    }

    public class MessageProcessedEventArgs : EventArgs
    {
        public MessageProcessedEventArgs(RadarMessage message)
        {
            Message = message;
        }

        public RadarMessage Message { get; }
    }

    /// <summary>
    /// The TCP link to the radar. Each message is a command byte, a big-endian payload length and
    /// the payload. Requests sent before Connect has finished are held and go out once it has.
    /// </summary>
    public class RadarTcpConnection
    {
        private readonly string _address;
        private readonly ushort _port;
        private readonly SimpleConsoleLogger _logger;
        /// <summary>
        /// Holds framed messages while _stream is null. The lock on this list also guards _stream,
        /// so a Send that races with Connect either joins the queue before the flush or writes
        /// after it, and request order is kept.
        /// </summary>
        private readonly List<byte[]> _pending = new List<byte[]>();
        /// <summary>
        /// Null until Connect succeeds. It stays null if connecting throws, so every later Send
        /// keeps queueing.
        /// </summary>
        private NetworkStream? _stream;

        public RadarTcpConnection(string address, ushort port, SimpleConsoleLogger logger)
        {
            _address = address;
            _port = port;
            _logger = logger;
        }

        public event EventHandler<RadarMessageHeader>? OnMessageReceived;
        public event EventHandler<MessageProcessedEventArgs>? OnMessageProcessed;

        public void Connect()
        {
            try
            {
                var client = new TcpClient();
                // A refused or failed connect throws here and is logged below; nothing is flushed
                // and no read loop starts.
                client.Connect(_address, _port);
                lock (_pending)
                {
                    _stream = client.GetStream();
                    _pending.ForEach(message => _stream.Write(message));
                    _pending.Clear();
                }
                // Not awaited: the read loop runs on its own and logs when the stream ends or
                // fails, and Connect returns without waiting for any reply.
                _ = ReadMessages(_stream);
            }
            catch (Exception eX)
            {
                _logger.Log($"Connect [{_address}:{_port}] - [{eX.Message}]", LoggingLevel.Error);
            }
        }

        public void Send(OperatingCommands command, params byte[] payload)
        {
            // Frame layout is one command byte, the payload length as four bytes in network order,
            // then the payload. For example, SetThreshold(7) gives 01 00 00 00 02 followed by the
            // two bytes of BitConverter.GetBytes((ushort)7).
            var message = new[] { (byte)command }
                .Concat(BitConverter.GetBytes(((UInt32)payload.Length).HostToNetworkUInt32()))
                .Concat(payload).ToArray();
            lock (_pending)
            {
                if (_stream == null)
                {
                    _pending.Add(message);
                }
                else
                {
                    _stream.Write(message);
                }
            }
        }

        private async Task ReadMessages(Stream stream)
        {
            try
            {
                // The 5-byte header buffer is reused for every frame. Each payload gets a fresh
                // array, because RadarMessage keeps a reference to it.
                var headerData = new byte[5];
                while (true)
                {
                    // ReadExactlyAsync waits for every byte. If the peer closes, it throws, and
                    // the catch below ends the loop.
                    await stream.ReadExactlyAsync(headerData);
                    var header = new RadarMessageHeader()
                    {
                        Command = (OperatingCommands)headerData[0],
                        Length = BitConverter.ToUInt32(headerData, 1).NetworkToHostUInt32()
                    };
                    var payload = new byte[header.Length];
                    await stream.ReadExactlyAsync(payload);

                    // Both events run on the read loop's thread, header event first. A handler
                    // that throws ends the loop.
                    OnMessageReceived?.Invoke(this, header);
                    OnMessageProcessed?.Invoke(this, new MessageProcessedEventArgs(new RadarMessage(header, payload)));
                }
            }
            catch (Exception eX)
            {
                _logger.Log($"Connection [{_address}:{_port}] closed - [{eX.Message}]", LoggingLevel.Error);
            }
        }
    }

    /// <summary>
    /// The requests the commands make of the radar, and the completion flag that they wait on.
    /// </summary>
    public class RadarTcpDataHandlerBase
    {
        private readonly SimpleConsoleLogger _logger = new SimpleConsoleLogger();

        public RadarTcpDataHandlerBase(string address, ushort port)
        {
            SockServer = new RadarTcpConnection(address, port, _logger);
        }

        public RadarTcpConnection SockServer { get; }

        public bool IsComplete { get; set; }

        public void Connect() => SockServer.Connect();

        public void LogMessage(string message) => _logger.Log(message, LoggingLevel.Info);

        /// <summary>
        /// Polls IsComplete every 10 ms until it is set or the timeout passes. A timeout returns
        /// normally, so callers check IsComplete afterwards.
        /// </summary>
        public static async Task WaitUntilDone(RadarTcpDataHandlerBase handler, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!handler.IsComplete && stopwatch.Elapsed < timeout)
            {
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// Payload fields use BitConverter, which gives host byte order, unlike the frame length.
        /// The threshold is sent as 2 bytes.
        /// </summary>
        public void SetThreshold(ushort threshold) => SockServer.Send(OperatingCommands.SetThreshold, BitConverter.GetBytes(threshold));

        /// <summary>
        /// 8-byte payload: gain, then offset, each a 4-byte float.
        /// </summary>
        public void SetRange(float gain, float offset) =>
            SockServer.Send(OperatingCommands.SetRangeGainOffset, BitConverter.GetBytes(gain).Concat(BitConverter.GetBytes(offset)).ToArray());

        /// <summary>
        /// 3-byte payload: the bin count byte, then the 2-byte minimum bin.
        /// </summary>
        public void SetBinsToOperateOn(byte bins, ushort minBin) =>
            SockServer.Send(OperatingCommands.SetBinsOperationSettings, new[] { bins }.Concat(BitConverter.GetBytes(minBin)).ToArray());

        public void AccelerometerData() => SockServer.Send(OperatingCommands.GetAccerometerData);

        public void NavigationData() => SockServer.Send(OperatingCommands.GetNavigationAlarmData);

        public void GetNavigationConfiguration() => SockServer.Send(OperatingCommands.GetNavigationConfiguration);

        public void UploadNavigationConfiguration(NavigationConfiguration configuration) =>
            SockServer.Send(OperatingCommands.SetNavigationConfiguration, configuration.ToBytes());

        /// <summary>
        /// 12-byte payload in this order: bins (2 bytes), minBin (2), threshold float (4), maxPeaks
        /// (4).
        /// </summary>
        public void SetNavigationParameters(ushort bins, ushort minBin, float threshold, uint maxPeaks) =>
            SockServer.Send(OperatingCommands.SetNavigationSettings, BitConverter.GetBytes(bins)
                .Concat(BitConverter.GetBytes(minBin))
                .Concat(BitConverter.GetBytes(threshold))
                .Concat(BitConverter.GetBytes(maxPeaks)).ToArray());

        public void GetNavigationSettings() => SockServer.Send(OperatingCommands.GetNavigationSettings);

        /// <summary>
        /// 3-byte payload: the mode as one byte, then the 2-byte length.
        /// </summary>
        public void SetBufferMode(BufferMode mode, ushort length) =>
            SockServer.Send(OperatingCommands.SetBufferMode, new[] { (byte)mode }.Concat(BitConverter.GetBytes(length)).ToArray());
    }
}
