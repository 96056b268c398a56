/*
 * Runs radar maintenance on a unit over SSH, using the base client's RunCommand, UploadFile and
 * detected OperatingSystem. Three properties map the OS to the unit's settings, tools and FPGA
 * folders. Each action first checks that its folder is known, so with an Unknown OS it returns
 * false without touching the unit. Simple actions send one shell line joined with &&, so a failing
 * step stops the rest. File uploads and tool runs go through RunOnUnit, which runs them on a
 * worker thread and turns exceptions into false.
 */
using Tungsten.RadarUtilities.Common.Shared;

namespace Tungsten.RadarUtilities.Common.Radar;

/// <summary>
/// Radar-only actions. Orca keeps its settings under /etc and its tools under
/// /firmware/current/apps; NavOS and NavOS64 under /systemconfig and /firmware/apps.
/// </summary>
public class RadarSSHClient : GalvazaSSHClient
{
    public RadarSSHClient(SimpleConsoleLogger logger, string ipAddress, DirectoryInfo privateKeys)
        : base(logger, ipAddress, true, privateKeys)
    {
    }

    private string? ConfigDirectory => OperatingSystem switch
    {
        DeviceOperatingSystem.Orca => "/etc",
        DeviceOperatingSystem.NavOS => "/systemconfig",
        DeviceOperatingSystem.NavOS64 => "/systemconfig",
        _ => null
    };

    private string? AppsDirectory => OperatingSystem switch
    {
        DeviceOperatingSystem.Orca => "/firmware/current/apps",
        DeviceOperatingSystem.NavOS => "/firmware/apps",
        DeviceOperatingSystem.NavOS64 => "/firmware/apps",
        _ => null
    };

    private string? FpgaDirectory => OperatingSystem switch
    {
        DeviceOperatingSystem.Orca => "/firmware/current/fpga",
        DeviceOperatingSystem.NavOS => "/firmware/fpga",
        DeviceOperatingSystem.NavOS64 => "/firmware/fpga",
        _ => null
    };

    public bool SetDateTime()
    {
        // The unit's clock is set in UTC, then copied to the hardware clock.
        var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // The timestamp contains a space, so it is quoted as one argument. Because of &&, the
        // hardware clock is written only if date succeeded.
        return OperatingSystem != DeviceOperatingSystem.Unknown && RunCommand($"date -u -s {QuoteShellArgument(now)} && hwclock -u -w");
    }

    public bool FieldReset()
    {
        return ConfigDirectory != null && RunCommand($"touch {ConfigDirectory}/fieldreset && reboot");
    }

    public bool StaringMode(bool on)
    {
        return ConfigDirectory != null && RunCommand(on ? $"touch {ConfigDirectory}/staringmode" : $"rm {ConfigDirectory}/staringmode");
    }

    public bool PowerReset()
    {
        return AppsDirectory != null && RunCommand($"{AppsDirectory}/powerreset");
    }

    public bool GoSecure(bool quiet, string allowList)
    {
        return ConfigDirectory != null && Confirmed(quiet, "Go Secure")
            && RunCommand($"printf '%s' {QuoteShellArgument(allowList ?? string.Empty)} > {ConfigDirectory}/allowlist && touch {ConfigDirectory}/secure && reboot");
    }

    public bool GoDefault(bool quiet)
    {
        // rm -f succeeds when the marker or list is already gone, so the reboot still runs.
        return ConfigDirectory != null && Confirmed(quiet, "Go Default")
            && RunCommand($"rm -f {ConfigDirectory}/secure {ConfigDirectory}/allowlist && reboot");
    }

    /// <summary>
    /// Without quiet, any key other than Y cancels, as RunHalt does.
    /// </summary>
    private bool Confirmed(bool quiet, string action)
    {
        if (quiet)
        {
            return true;
        }

        Logger.Log($"{action}, Are you sure?", LoggingLevel.Info);
        // ReadKey(true) blocks until a key is pressed and does not echo it.
        return Console.ReadKey(true).Key == ConsoleKey.Y;
    }

    public Task<bool> UpgradeDirectDrive(FileInfo file) => UploadAndRunTool(file, "directdriveupgrade", "Direct Drive Upgrade");

    public Task<bool> FlashFpga(FileInfo file) => UploadAndRunTool(file, "flashfpga", "Flash FPGA");

    public Task<bool> UpdateFPGAImage(FileInfo file)
    {
        // The image is copied into the folder the unit loads its FPGA image from.
        return RunOnUnit("FPGA Image Update", () => FpgaDirectory != null
            && UploadFile(file, "/tmp/" + file.Name)
            && RunCommand($"cp {QuoteShellArgument("/tmp/" + file.Name)} {QuoteShellArgument(FpgaDirectory + "/" + file.Name)}"));
    }

    public Task<bool> UpdateHAStaticData(FileInfo file) =>
        RunOnUnit("HA Static Data Upload", () => ConfigDirectory != null && UploadFile(file, $"{ConfigDirectory}/hastaticdata"));

    public Task<bool> UploadRMASKey(FileInfo file) =>
        RunOnUnit("RMAS Key Upload", () => ConfigDirectory != null && UploadFile(file, $"{ConfigDirectory}/rmas.key"));

    private Task<bool> UploadAndRunTool(FileInfo file, string tool, string description)
    {
        // The tool receives the /tmp path of the uploaded copy; for example, drive.bin runs as the
        // apps folder's directdriveupgrade with /tmp/drive.bin. Its output is discarded, and this
        // token source is never cancelled.
        return RunOnUnit(description, () => AppsDirectory != null
            && UploadFile(file, "/tmp/" + file.Name)
            && RunCommandWithOutput($"{AppsDirectory}/{tool} {QuoteShellArgument("/tmp/" + file.Name)}", new CancellationTokenSource(), out _));
    }

    /// <summary>
    /// Runs the action off the caller's thread, as Upgrade and UploadAuthKeys do: an exception is
    /// logged and gives false, success is logged at Audit level.
    /// </summary>
    private async Task<bool> RunOnUnit(string description, Func<bool> action)
    {
        // Always replaced inside the task, by the action's result or by false after an exception.
        var overallResult = true;

        await Task.Run(() =>
        {
            try
            {
                overallResult = action();

                if (overallResult)
                {
                    Logger?.Log($"{description} Completed [{SSHDeviceDetails}]", LoggingLevel.Audit);
                }
            }
            catch (Exception e)
            {
                Logger?.Log($"{description} - [{e.Message}]", LoggingLevel.Error);
                overallResult = false;
            }
        });

        return overallResult;
    }
}
