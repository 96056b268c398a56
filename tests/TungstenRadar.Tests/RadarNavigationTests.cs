/*
 * End-to-end tests of the navigation command-line program against a stub radar process on
 * loopback. One RadarStandIn is shared by the whole class, so state the stub keeps carries between
 * tests. That state includes uploaded configuration and navigation settings, so each test that
 * reads it sets it first. Run calls the program's entry point by reflection with Console
 * redirected, and returns the exit code and captured text. Parallel runs are off for the assembly
 * because Console redirection is process-wide.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Tungsten.RadarNavigationUtilities.Radar;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TungstenRadar.Tests;

/// <summary>
/// Starts the radar stand-in on a free port with alarm byte 42 and accelerometer readings 100 3 7 9.
/// </summary>
public sealed class RadarStandIn : IDisposable
{
    public RadarStandIn()
    {
        // Binding port 0 lets the OS pick a free port; the listener is then stopped so the stub
        // process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Arguments are the port, alarm byte 42, then noise sum 100, impacts 3, average peak 7 and
        // max peak 9, which the accelerometer test expects to see printed.
        Process = Process.Start(new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "RadarStub.dll")} {Port} 42 100 3 7 9")
        {
            RedirectStandardOutput = true
        })!;
        // Waits for the stub's first line, which it prints once listening, so no test connects too
        // early.
        Process.StandardOutput.ReadLine();
    }

    public int Port { get; }
    public Process Process { get; }

    public void Dispose() => Process.Kill();
}

public class RadarNavigationTests : IClassFixture<RadarStandIn>
{
    private readonly RadarStandIn _radar;

    public RadarNavigationTests(RadarStandIn radar)
    {
        _radar = radar;
    }

    /// <summary>
    /// Runs 001's Main as a user would, with the global options before the command.
    /// </summary>
    internal static (int ExitCode, string Output) Run(Assembly program, params string[] args)
    {
        var output = new StringWriter();
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // The entry point takes a string[] and returns int, so args is wrapped in an object[]
            // and the result unboxed.
            var exitCode = (int)program.EntryPoint!.Invoke(null, new object[] { args })!;
            return (exitCode, output.ToString());
        }
        finally
        {
            // Restored in finally, so a Main that throws does not leave later tests writing into
            // this writer.
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }
    }

    private string Radar(params string[] command) =>
        Run(typeof(RadarTcpDataHandler).Assembly, new[] { "-i", "127.0.0.1", "-p", _radar.Port.ToString() }.Concat(command).ToArray()).Output;

    /// <summary>
    /// A unique path on each call, so tests never read each other's files; the files are not
    /// deleted.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    [Fact]
    public void Accelerometer_PrintsTheRadarsReadings()
    {
        Assert.Contains("Local Noise: 100 ; Impacts in Second: 3; Average Peak Amplitude: 7; Max Peak Amplitude: 9", Radar("accelerometer"));
    }

    [Fact]
    public void SetGainOffset_PrintsTheEcho()
    {
        Assert.Contains("Gain:2.5 and Offset:-0.25", Radar("setgainoffset", "-g", "2.5", "-o", "-0.25"));
    }

    [Fact]
    public void SetThreshold_PrintsTheEcho()
    {
        Assert.Contains("Threshold Set Successfully: 25", Radar("setthreshold", "-t", "25"));
    }

    [Fact]
    public void SetBinOperation_PrintsTheEcho()
    {
        Assert.Contains("Operate On 12 Bins starting at 40", Radar("setbinoperation", "-b", "12", "-m", "40"));
    }

    [Fact]
    public void NavAlarmData_ClassifiesBitsOneToSix()
    {
        var output = Radar("navalarmdata");

        // 42 is 0b101010: bits 1, 3 and 5 are raised.
        Assert.Contains("2A", output);
        Assert.Contains("Alarm 1: True / Area Rule 1", output);
        Assert.Contains("Alarm 2: False / Area Rule 2", output);
        Assert.Contains("Alarm 5: True / Area Rule 5", output);
        Assert.Contains("Alarm 6: False / Area Rule 6", output);
    }

    [Fact]
    public void DefaultConfig_WritesSixRules()
    {
        var file = TempFile();

        var (exitCode, _) = Run(typeof(RadarTcpDataHandler).Assembly, "defaultconfig", "-f", file);

        Assert.Equal(0, exitCode);
        var rules = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("Rules");
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, rules.EnumerateArray().Select(rule => rule.GetProperty("Id").GetInt32()));
        Assert.True(rules[5].GetProperty("InvertBreakLogic").GetBoolean());
        Assert.Equal(-6, rules[0].GetProperty("AreaToCheck").GetProperty("Points")[0].GetProperty("X").GetSingle());
    }

    [Fact]
    public void UploadConfig_SendsTheFile()
    {
        var file = TempFile();
        Radar("defaultconfig", "-f", file);

        Assert.Contains("Navigation Configuration Uploaded Successfully", Radar("uploadconfig", "-f", file));
    }

    [Fact]
    public void DownloadConfig_ReturnsWhatWasUploaded()
    {
        var uploaded = TempFile();
        var downloaded = TempFile();
        Radar("defaultconfig", "-f", uploaded);
        Radar("uploadconfig", "-f", uploaded);

        var output = Radar("downloadconfig", "-f", downloaded);

        // Byte-for-byte equality works because both files are written in the same indented JSON
        // form.
        Assert.Equal(File.ReadAllText(uploaded), File.ReadAllText(downloaded));
        Assert.Contains(File.ReadAllText(uploaded), output);
    }

    [Fact]
    public void GetNavSettings_PrintsWhatWasLastSet()
    {
        Radar("setnavsettings", "-b", "20", "-m", "30", "-t", "1.5", "-p", "7");

        var output = Radar("getnavsettings");

        Assert.Contains("Bins to Operate On: 20", output);
        Assert.Contains("Min Bin to Operate On: 30", output);
        Assert.Contains("Threshold to Find Peaks: 1.5", output);
        Assert.Contains("Max Peaks to Find: 7", output);
    }

    [Fact]
    public void SetNavSettings_ReportsSuccess()
    {
        Assert.Contains("Navigation Settings Set Successfully", Radar("setnavsettings", "-b", "11", "-m", "22", "-t", "3", "-p", "4"));
    }

    [Fact]
    public void SetBufferMode_PrintsModeAndLength()
    {
        Assert.Contains("Mode = Average, Length = 20", Radar("setbuffermode", "-m", "Average", "-l", "20"));
    }

    [Fact]
    public void UploadConfig_WithoutFile_IsRefused()
    {
        var (exitCode, output) = Run(typeof(RadarTcpDataHandler).Assembly, "uploadconfig");

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Configuration file is required", output);
    }

    [Fact]
    public void NoRadar_LogsTheFailureAndEnds()
    {
        // Nothing listens on port 1, so Connect fails and logs; the program must still end, having
        // received no settings.
        var output = Run(typeof(RadarTcpDataHandler).Assembly, "-i", "127.0.0.1", "-p", "1", "getnavsettings").Output;

        Assert.Contains("Connect [127.0.0.1:1]", output);
        Assert.DoesNotContain("Received Navigation Settings", output);
    }

    [Fact]
    public async Task RequestMadeBeforeConnect_GoesOutOnceConnected()
    {
        var handler = new RadarTcpDataHandler("127.0.0.1", (ushort)_radar.Port);
        // |= keeps IsComplete true once the SetThreshold echo arrives, even if other frames such
        // as the Acknowledge are processed after it.
        handler.SockServer.OnMessageProcessed += (_, a) => handler.IsComplete |= a.Message.Header.Command == OperatingCommands.SetThreshold;

        // Sent before Connect, so it waits in _pending and is flushed only when Connect gets a
        // stream.
        handler.SetThreshold(7);
        handler.Connect();
        await RadarTcpDataHandlerBase.WaitUntilDone(handler, TimeSpan.FromSeconds(5));

        Assert.True(handler.IsComplete);
    }

    [Fact]
    public void NavVector_PacksTenthsBigEndian()
    {
        // -6.0 is -60 tenths, 0xFFC4 as a 16-bit value, and 65.0 is 650, 0x028A; each is written
        // high byte first.
        var bytes = new NavVector(-6.0f, 65.0f).ToBytes();

        Assert.Equal(new byte[] { 0xFF, 0xC4, 0x02, 0x8A }, bytes);
        var back = NavVector.FromBytes(bytes);
        Assert.Equal((-6.0f, 65.0f), (back.X, back.Y));
    }
}
