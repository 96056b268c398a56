// Stand-in for the radar unit, a device these machines lack. It listens on 127.0.0.1 and keeps the
// radar's state: each set command stores its values and is echoed back, getnavsettings and
// downloadconfig answer with what was last set or uploaded, and the accelerometer readings and
// the alarm byte come from the command line. Every request is acknowledged first.
// Usage: RadarStub PORT [ALARMBYTE] [NOISESUM IMPACTS AVERAGEPEAK MAXPEAK]
using System.Net;
using System.Net.Sockets;
using Tungsten.RadarNavigationUtilities.Radar;
using Tungsten.SDK.Common.Extensions;

var port = args.Length > 0 ? int.Parse(args[0]) : 6317;
var alarms = args.Length > 1 ? byte.Parse(args[1]) : (byte)0;
var accelerometer = BitConverter.GetBytes(args.Length > 2 ? uint.Parse(args[2]) : 0u)
    .Concat(args.Skip(3).Take(3).SelectMany(value => BitConverter.GetBytes(ushort.Parse(value))))
    .Concat(new byte[6]).Take(10).ToArray();

var state = new object();
ushort bins = 10, minBin = 50;
float threshold = 0;
uint maxPeaks = 10;
byte[] configuration = { 0 };

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Radar stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var stream = client.GetStream();
    var header = new byte[5];
    try
    {
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var payload = new byte[BitConverter.ToUInt32(header, 1).NetworkToHostUInt32()];
            await stream.ReadExactlyAsync(payload);
            var command = (OperatingCommands)header[0];
            Console.WriteLine($"Received [{command}] [{Convert.ToHexString(payload)}]");

            byte[] reply;
            lock (state)
            {
                reply = Handle(command, payload);
            }
            Send(stream, OperatingCommands.Acknowledge, Array.Empty<byte>());
            Send(stream, command, reply);
        }
    }
    catch (EndOfStreamException)
    {
    }
}

byte[] Handle(OperatingCommands command, byte[] payload)
{
    switch (command)
    {
        case OperatingCommands.SetThreshold:
            threshold = BitConverter.ToUInt16(payload);
            return payload;
        case OperatingCommands.SetBinsOperationSettings:
            bins = payload[0];
            minBin = BitConverter.ToUInt16(payload, 1);
            return payload;
        case OperatingCommands.SetNavigationSettings:
            bins = BitConverter.ToUInt16(payload, 0);
            minBin = BitConverter.ToUInt16(payload, 2);
            threshold = BitConverter.ToSingle(payload, 4);
            maxPeaks = BitConverter.ToUInt32(payload, 8);
            return payload;
        case OperatingCommands.GetNavigationSettings:
            return BitConverter.GetBytes(bins).Concat(BitConverter.GetBytes(minBin))
                .Concat(BitConverter.GetBytes(threshold)).Concat(BitConverter.GetBytes(maxPeaks)).ToArray();
        case OperatingCommands.SetNavigationConfiguration:
            configuration = payload;
            return payload;
        case OperatingCommands.GetNavigationConfiguration:
            return configuration;
        case OperatingCommands.GetAccerometerData:
            return accelerometer;
        case OperatingCommands.GetNavigationAlarmData:
            return new[] { alarms };
        default:
            // SetRangeGainOffset and SetBufferMode have no get command to answer; they are echoed.
            return payload;
    }
}

void Send(Stream stream, OperatingCommands command, byte[] payload)
{
    var message = new[] { (byte)command }.Concat(BitConverter.GetBytes(((uint)payload.Length).HostToNetworkUInt32())).Concat(payload).ToArray();
    stream.Write(message);
}
