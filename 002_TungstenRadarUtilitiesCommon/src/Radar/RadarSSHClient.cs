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
        return ConfigDirectory != null && RunCommand($"date -u -s {QuoteShellArgument(now)} && hwclock -u -w");
    }

    public bool FieldReset()
    {
        return OperatingSystem switch
        {
            DeviceOperatingSystem.Orca => RunCommand("touch /etc/fieldreset && reboot"),
            DeviceOperatingSystem.NavOS => RunCommand("touch /systemconfig/fieldreset && reboot"),
            DeviceOperatingSystem.NavOS64 => RunCommand("touch /systemconfig/fieldreset && reboot"),
            DeviceOperatingSystem.Unknown => false,
            _ => true
        };
    }

    public bool StaringMode(bool on)
    {
        return OperatingSystem switch
        {
            DeviceOperatingSystem.Orca => RunCommand(on ? "touch /etc/staringmode" : "rm /etc/staringmode"),
            DeviceOperatingSystem.NavOS => RunCommand(on ? "touch /systemconfig/staringmode" : "rm /systemconfig/staringmode"),
            DeviceOperatingSystem.NavOS64 => RunCommand(on ? "touch /systemconfig/staringmode" : "rm /systemconfig/staringmode"),
            DeviceOperatingSystem.Unknown => false,
            _ => true
        };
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
        return Console.ReadKey(true).Key == ConsoleKey.Y;
    }

    public Task<bool> UpgradeDirectDrive(FileInfo file) => UploadAndRunTool(file, "directdriveupgrade", "Direct Drive Upgrade");

    public Task<bool> FlashFpga(FileInfo file) => UploadAndRunTool(file, "flashfpga", "Flash FPGA");

    public async Task<bool> UpdateFPGAImage(FileInfo file)
    {
        var overallResult = true;

        await Task.Run(() =>
        {
            try
            {
                if (FpgaDirectory == null)
                {
                    overallResult = false;
                    return;
                }

                var upload = "/tmp/" + file.Name;
                overallResult = UploadFile(file, upload)
                                && RunCommand($"cp {QuoteShellArgument(upload)} {QuoteShellArgument(FpgaDirectory + "/" + file.Name)}");

                if (overallResult)
                {
                    Logger?.Log($"FPGA Image Updated [{SSHDeviceDetails}] [{file.Name}]", LoggingLevel.Audit);
                }
            }
            catch (Exception e)
            {
                Logger?.Log($"FPGA Image - [{e.Message}]", LoggingLevel.Error);
                overallResult = false;
            }
        });

        return overallResult;
    }

    public Task<bool> UpdateHAStaticData(FileInfo file) => UploadToConfig(file, "hastaticdata", "HA Static Data");

    public Task<bool> UploadRMASKey(FileInfo file) => UploadToConfig(file, "rmas.key", "RMAS Key");

    private async Task<bool> UploadToConfig(FileInfo file, string name, string description)
    {
        var overallResult = true;

        await Task.Run(() =>
        {
            try
            {
                overallResult = ConfigDirectory != null && UploadFile(file, $"{ConfigDirectory}/{name}");

                if (overallResult)
                {
                    Logger?.Log($"{description} Uploaded [{SSHDeviceDetails}]", LoggingLevel.Audit);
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

    private async Task<bool> UploadAndRunTool(FileInfo file, string tool, string description)
    {
        var overallResult = true;

        await Task.Run(() =>
        {
            try
            {
                if (AppsDirectory == null)
                {
                    overallResult = false;
                    return;
                }

                var upload = "/tmp/" + file.Name;
                overallResult = UploadFile(file, upload)
                                && RunCommandWithOutput($"{AppsDirectory}/{tool} {QuoteShellArgument(upload)}", new CancellationTokenSource(), out _);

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
