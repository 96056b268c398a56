/*
 * Checks each radar and tracker maintenance job by running it against an SSH stub whose unit file
 * trees live under Base, then inspecting the files and command log it leaves there. xUnit builds a
 * new instance per test, so the constructor clears both units' stub.log and each test sees only
 * its own commands. Dispose puts the radar's os-version back to 3.1.0 and deletes the temporary
 * work folder. Jobs return 0 on success and -1 on failure.
 */
using System.Formats.Tar;
using System.Reflection;
using Tungsten.RadarUtilities.Common.Radar;
using Tungsten.RadarUtilities.Common.Shared;
using Tungsten.RadarUtilities.Common.Tracker;
using Xunit;

namespace TungstenRadar.Tests;

/// <summary>
/// Runs the library's jobs against the SSH device stand-in (stubs/ssh-devices.sh, started first)
/// and checks their effect inside its unit roots.
/// </summary>
public class SshDeviceTests : IDisposable
{
    /// <summary>
    /// TUNGSTEN_STUB_ROOT overrides the location of the stub's unit trees.
    /// </summary>
    private static readonly string Base = Environment.GetEnvironmentVariable("TUNGSTEN_STUB_ROOT") ?? "/srv/tungsten-stub";
    /// <summary>
    /// Holds client.key and client.key.pub, which the tests log in with.
    /// </summary>
    private static readonly DirectoryInfo Keys = new DirectoryInfo(Path.Combine(Base, "keys"));
    private readonly DirectoryInfo _work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

    public SshDeviceTests()
    {
        // File.Delete does nothing when the log is absent, so a fresh stub is fine.
        File.Delete(Unit("radar", "var/log/stub.log"));
        File.Delete(Unit("tracker", "var/log/stub.log"));
    }

    public void Dispose()
    {
        // 3.1.0 is the version the other tests expect, with settings under /systemconfig and
        // images under /firmware.
        SetOs("radar", "3.1.0");
        _work.Delete(true);
    }

    private static string Unit(string unit, string path) => Path.Combine(Base, unit, path);

    private static void SetOs(string unit, string version) => File.WriteAllText(Unit(unit, "etc/os-version"), version + "\n");

    /// <summary>
    /// A missing log reads as empty, which tests expecting no commands compare against.
    /// </summary>
    private static string Log(string unit) => File.Exists(Unit(unit, "var/log/stub.log")) ? File.ReadAllText(Unit(unit, "var/log/stub.log")) : "";

    /// <summary>
    /// Passing _work, which holds no key files, is how NoKeyFiles_Fails gets a client without keys.
    /// </summary>
    private static RadarRunMethods Radar(DirectoryInfo? keys = null) => new RadarRunMethods("127.0.0.1", keys ?? Keys);

    private static TrackerRunMethods Tracker() => new TrackerRunMethods("127.0.0.1", Keys);

    private FileInfo WorkFile(string name, string content)
    {
        var file = new FileInfo(Path.Combine(_work.FullName, name));
        File.WriteAllText(file.FullName, content);
        return file;
    }

    /// <summary>
    /// An upgrade tarball whose script records that it ran.
    /// </summary>
    private FileInfo UpgradeTarball(string script)
    {
        var contents = _work.CreateSubdirectory("contents");
        var scriptFile = WorkFile("contents/" + script, "#!/bin/sh\necho \"upgrade ran\" >> /var/log/stub.log\necho upgrading\n");
        // 0b111_101_101 is mode 0755: the owner can read, write and execute, and group and others
        // can read and execute, so the script can run once extracted.
        File.SetUnixFileMode(scriptFile.FullName, (UnixFileMode)0b111_101_101);
        var tarball = new FileInfo(Path.Combine(_work.FullName, "unit-3.2.0.tar"));
        // false leaves out the contents folder itself, so the script sits at the tarball's top
        // level.
        TarFile.CreateFromDirectory(contents.FullName, tarball.FullName, false);
        return tarball;
    }

    /// <summary>
    /// The suite's own public key stays first in the new file, so later tests can still log in
    /// after a job replaces the unit's keys.
    /// </summary>
    private string AuthorizedKeys() => File.ReadAllText(Path.Combine(Keys.FullName, "client.key.pub")) + "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIA operator\n";

    [Fact]
    public void RadarBoardTest_FromTheExample_TogglesTheMarker()
    {
        var example = Assembly.Load("RadarUtilitiesExample");
        var args = new[] { "-i", "127.0.0.1", "-k", Keys.FullName, "radar", "boardtest" };

        // With --on the marker file appears; the same command without it removes the marker.
        Assert.Equal(0, RadarNavigationTests.Run(example, args.Append("--on").ToArray()).ExitCode);
        Assert.True(File.Exists(Unit("radar", "systemconfig/boardtest")));
        Assert.Equal(0, RadarNavigationTests.Run(example, args).ExitCode);
        Assert.False(File.Exists(Unit("radar", "systemconfig/boardtest")));
    }

    [Fact]
    public void RadarStaringMode_TogglesTheMarker()
    {
        Assert.Equal(0, Radar().RunStaringMode(true));
        Assert.True(File.Exists(Unit("radar", "systemconfig/staringmode")));
        Assert.Equal(0, Radar().RunStaringMode(false));
        Assert.False(File.Exists(Unit("radar", "systemconfig/staringmode")));
    }

    [Fact]
    public void RadarUpgrade_ExtractsRunsTheScriptAndReboots()
    {
        // A unit fresh from boot has no extraction folder under /tmp.
        Directory.CreateDirectory(Unit("radar", "tmp/upgradecontents")).Delete(true);

        Assert.Equal(0, Radar().RunUpgrade(true, UpgradeTarball("upgrade_rootfs.sh"), true));

        // The stub logs each command it fakes as its name plus a space. The last line is the
        // reboot; the tracker test, which passes false, expects no reboot.
        Assert.Equal("daemonshutdown \nupgrade ran\nreboot \n", Log("radar"));
    }

    [Fact]
    public void RadarDirectDriveUpgrade_RunsTheUnitsTool()
    {
        Assert.Equal(0, Radar().RunDirectDriveUpgrade(true, WorkFile("drive.bin", "drive")));

        Assert.Equal("drive", File.ReadAllText(Unit("radar", "tmp/drive.bin")));
        // The unit's tool is called with the /tmp path of the uploaded copy.
        Assert.Contains("directdriveupgrade /tmp/drive.bin", Log("radar"));
    }

    [Fact]
    public void RadarUploadAuthKeys_ReplacesTheUnitsKeys()
    {
        Assert.Equal(0, Radar().RunUploadAuthKeys(true, WorkFile("authorized_keys", AuthorizedKeys())));

        Assert.Equal(AuthorizedKeys(), File.ReadAllText(Unit("radar", "root/.ssh/authorized_keys")));
    }

    [Fact]
    public void RadarFpgaFileUpdate_PutsTheImageInTheFpgaFolder()
    {
        Assert.Equal(0, Radar().RunUpdateFpgaImage(true, WorkFile("image.bit", "fpga image")));

        Assert.Equal("fpga image", File.ReadAllText(Unit("radar", "firmware/fpga/image.bit")));
    }

    [Fact]
    public void RadarFlashFpga_RunsTheUnitsTool()
    {
        Assert.Equal(0, Radar().RunFlashFpga(true, WorkFile("flash.bit", "flash")));

        Assert.Contains("flashfpga /tmp/flash.bit", Log("radar"));
    }

    [Fact]
    public void RadarGoSecure_ThenGoDefault()
    {
        // Spaces and single quotes in the allow list must reach the file unchanged.
        Assert.Equal(0, Radar().RunGoSecure(true, "10.0.0.1,10.0.0.2 'x'"));

        Assert.Equal("10.0.0.1,10.0.0.2 'x'", File.ReadAllText(Unit("radar", "systemconfig/allowlist")));
        Assert.True(File.Exists(Unit("radar", "systemconfig/secure")));
        Assert.Equal(0, Radar().RunGoDefault(true));
        Assert.False(File.Exists(Unit("radar", "systemconfig/secure")));
        Assert.False(File.Exists(Unit("radar", "systemconfig/allowlist")));
        // Only the two reboots appear in the log; the printf and rm steps are not recorded.
        Assert.Equal("reboot \nreboot \n", Log("radar"));
    }

    [Fact]
    public void RadarGetLogs_DownloadsVarLog()
    {
        Assert.Equal(0, Radar().RunDownloadLogs(_work.CreateSubdirectory("logs")));

        Assert.StartsWith("radar unit started", File.ReadAllText(Path.Combine(_work.FullName, "logs", "messages")));
    }

    [Fact]
    public void RadarHAStaticDataUpload_WritesTheUnitsFile()
    {
        Assert.Equal(0, Radar().RunHAStaticDataUpload(true, WorkFile("static.dat", "static data")));

        Assert.Equal("static data", File.ReadAllText(Unit("radar", "systemconfig/hastaticdata")));
    }

    [Fact]
    public void RadarRMASKeyUpload_WritesTheUnitsKey()
    {
        Assert.Equal(0, Radar().RunRMASKeyUpload(true, WorkFile("rmas.txt", "rmas key")));

        Assert.Equal("rmas key", File.ReadAllText(Unit("radar", "systemconfig/rmas.key")));
    }

    [Fact]
    public void TrackerStressTest_UploadsTheLicenceAndRunsStress()
    {
        Assert.Equal(0, Tracker().RunStressTest(WorkFile("spx.lic", "licence file")));

        // The licence lands on the tracker as /tmp/cp-spx.lic, and then stress.sh runs.
        Assert.Equal("licence file", File.ReadAllText(Unit("tracker", "tmp/cp-spx.lic")));
        Assert.Equal("stress.sh \n", Log("tracker"));
    }

    [Fact]
    public async Task ExecuteAsync_Cancelled_StopsTheRemoteCommand()
    {
        // The check below reads the tracker unit's log, so this connection on port 50022 is
        // expected to reach the tracker unit.
        using var client = new Renci.SshNet.SshClient("127.0.0.1", 50022, "root", new Renci.SshNet.PrivateKeyFile(Path.Combine(Keys.FullName, "client.key")));
        client.Connect();
        // The command prints, sleeps one second, then writes to the log; cancelling at 300 ms must
        // stop it before that write.
        var command = client.CreateCommand("echo started; busybox sleep 1; echo late; echo late >> /var/log/stub.log");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => command.ExecuteAsync(new SimpleConsoleLogger(), new CancellationTokenSource(300).Token));
        // Waits past the sleep, so a command that kept running would have written "late" before
        // the log is read.
        await Task.Delay(1500);

        Assert.Equal("", Log("tracker"));
    }

    [Fact]
    public void TrackerUpgrade_ExtractsAndRunsTheScript()
    {
        // Passing false here means no reboot line is expected, unlike the radar upgrade.
        Assert.Equal(0, Tracker().RunUpgrade(true, UpgradeTarball("upgrade_rootfs.sh"), false));

        Assert.Equal("daemonshutdown \nupgrade ran\n", Log("tracker"));
    }

    [Fact]
    public void TrackerBoardTest_TogglesTheMarker()
    {
        Assert.Equal(0, Tracker().RunBoardTestToggle(true));
        Assert.True(File.Exists(Unit("tracker", "systemconfig/boardtest")));
        Assert.Equal(0, Tracker().RunBoardTestToggle(false));
        Assert.False(File.Exists(Unit("tracker", "systemconfig/boardtest")));
    }

    [Fact]
    public void TrackerGetLogs_DownloadsVarLog()
    {
        Assert.Equal(0, Tracker().RunDownloadLogs(_work.CreateSubdirectory("logs")));

        Assert.StartsWith("tracker unit started", File.ReadAllText(Path.Combine(_work.FullName, "logs", "messages")));
    }

    [Fact]
    public void TrackerUploadAuthKeys_ReplacesTheUnitsKeys()
    {
        Assert.Equal(0, Tracker().RunUploadAuthKeys(true, WorkFile("authorized_keys", AuthorizedKeys())));

        Assert.Equal(AuthorizedKeys(), File.ReadAllText(Unit("tracker", "root/.ssh/authorized_keys")));
    }

    [Fact]
    public void PublicRuns_RebootHaltSystemResetVersion()
    {
        Assert.Equal(0, Tracker().RunReboot());
        Assert.Equal(0, Tracker().RunHalt(true));
        Assert.Equal(0, Tracker().RunSystemReset(true));
        Assert.Equal(0, Tracker().RunGetVersionDetails());

        // RunGetVersionDetails adds no log line; RunSystemReset reboots and leaves the
        // fullsystemreset marker.
        Assert.Equal("reboot \nhalt \nreboot \n", Log("tracker"));
        Assert.True(File.Exists(Unit("tracker", "systemconfig/fullsystemreset")));
    }

    [Fact]
    public void RadarPublicRuns_DateFieldResetDefaultPowerReset()
    {
        Assert.Equal(0, Radar().RunSetDateTime());
        Assert.Equal(0, Radar().RunFieldReset());
        Assert.Equal(0, Radar().RunGoDefault(true));
        Assert.Equal(0, Radar().RunPowerReset());

        var log = Log("radar").Split('\n');
        // The log ends with a newline, so the split leaves a trailing empty string. The first line
        // carries the UTC time that was just set.
        Assert.Matches(@"^date -u -s \d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", log[0]);
        Assert.Equal(new[] { "hwclock -u -w", "reboot ", "reboot ", "powerreset ", "" }, log[1..]);
        Assert.True(File.Exists(Unit("radar", "systemconfig/fieldreset")));
    }

    [Fact]
    public void Orca_KeepsFilesUnderEtc_AndRefusesAuthKeys()
    {
        // With 1.4.0 the unit keeps its settings under /etc, as the hastaticdata path below shows,
        // and an authorized_keys upload fails with -1.
        SetOs("radar", "1.4.0");
        var before = File.ReadAllText(Unit("radar", "root/.ssh/authorized_keys"));

        Assert.Equal(-1, Radar().RunUploadAuthKeys(true, WorkFile("authorized_keys", AuthorizedKeys())));
        Assert.Equal(before, File.ReadAllText(Unit("radar", "root/.ssh/authorized_keys")));
        Assert.Equal(0, Radar().RunHAStaticDataUpload(true, WorkFile("static.dat", "orca data")));
        Assert.Equal("orca data", File.ReadAllText(Unit("radar", "etc/hastaticdata")));
        Assert.Equal(0, Radar().RunPowerReset());
        Assert.Equal("powerreset \n", Log("radar"));
    }

    [Fact]
    public void UnknownOs_Fails()
    {
        // 9.0 matches no known OS, so the folder properties are null and both jobs fail before
        // running anything.
        SetOs("radar", "9.0");

        Assert.Equal(-1, Radar().RunStaringMode(true));
        Assert.Equal(-1, Radar().RunRMASKeyUpload(true, WorkFile("rmas.txt", "rmas key")));
        Assert.False(File.Exists(Unit("radar", "systemconfig/staringmode")));
    }

    [Fact]
    public void NoKeyFiles_Fails()
    {
        Assert.Equal(-1, Radar(_work).RunBoardTestToggle(true));
        Assert.Equal(-1, Radar(_work).RunDownloadLogs(_work));
    }

    [Theory]
    [InlineData("radar-3.2.1.tgz", "3.2.1")]
    [InlineData("radar-nav-os-4.0.tar", "4.0")]
    [InlineData("radar-nav-3.2.1.tgz", null)]
    [InlineData("radar-beta.tgz", null)]
    public void GetVersionFromUpgradeName_SplitRules(string name, string? version)
    {
        var client = new RadarSSHClient(new SimpleConsoleLogger(), "127.0.0.1", Keys);

        // 3.2.1 and 4.0 are found, while radar-nav-3.2.1.tgz and radar-beta.tgz give null; ?.
        // turns a null result into null for the comparison.
        Assert.Equal(version, client.GetVersionFromUpgradeName(new FileInfo(name))?.ToString());
    }
}
