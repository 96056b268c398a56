/*
 * Builds the tracker's System.CommandLine subcommands for stress test, upgrade, board-test toggle,
 * log download and authorized_keys upload. Each handler binds parsed values to an options object
 * by property name and creates a TrackerRunMethods for the target address and key directory. The
 * int that method returns becomes the command's result.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using Tungsten.RadarUtilities.Common.Shared;

namespace Tungsten.RadarUtilities.Common.Tracker;

public static class TrackerHandlers
{
    public static Command StressTestCommand()
    {
        var command = new Command("stresstest", "Stress Test");
        
        // Falls back to a fixed licence file path when --licence is omitted.
        command.AddOption(new Option<FileInfo>(new[] { "--licence", "-l" }, () => new FileInfo("N:\\Production\\Firmware & FPGA Releases\\RadarUtilities\\cp-spx-galvaza.lic"), "Licence File"));

        // Blocks until the stress test ends; its 0 or -1 is what the command returns.
        command.Handler = CommandHandler.Create<StressOptions>(
            options => new TrackerRunMethods(options.IPAddress, options.PrivateKeys)
                .RunStressTest(options.Licence));

        return command;
    }
    
    public static Command TrackerUpgradeCommand()
    {
        var command = new Command("upgrade", "Upgrade");
        
        command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "Upgrade File"));
        // Returns null (valid) only when "-f" appears among the parsed children. Otherwise the
        // message string becomes the validation error.
        command.AddValidator(symbolResult =>
            symbolResult.Children.Contains("-f") ? null : "Upgrade file is required");
        
        // Defaults to false, so the device restarts after an upgrade only when asked.
        command.AddOption(new Option<bool>(new[] { "--reboot", "-r" }, () => false, "Reboot after the upgrade"));

        command.Handler = CommandHandler.Create<UpgradeOptions>(
            options => new TrackerRunMethods(options.IPAddress, options.PrivateKeys)
                .RunUpgrade(options.Quiet, options.File, options.Reboot));

        return command;
    }

    public static Command TrackerBoardTestToggleCommand()
    {
        var command = new Command("boardtest", "Board Test Mode Toggle");

        // Without --on the flag is false, which makes the handler delete the board-test marker.
        command.AddOption(new Option<bool>(new[] { "--on" }, () => false, "Enabled board test mode"));
        
        command.Handler = CommandHandler.Create<BoardTestToggleOptions>(
            options => new TrackerRunMethods(options.IPAddress, options.PrivateKeys)
                .RunBoardTestToggle(options.On));

        return command;
    }
    
    public static Command TrackerGetLogs()
    {
        var command = new Command("getlogs", "Get Logs");

        // The default points at the application's own directory.
        command.AddOption(new Option<DirectoryInfo>(new[] { "--directory", "-d" }, () => new DirectoryInfo(AppContext.BaseDirectory), "Output Directory"));
        command.AddValidator(symbolResult =>
            symbolResult.Children.Contains("-d") ? null : "Output Directory is required");

        command.Handler = CommandHandler.Create<GetLogsOptions>(
            options => new TrackerRunMethods(options.IPAddress, options.PrivateKeys)
                .RunDownloadLogs(options.Directory));

        return command;
    }

    public static Command UploadAuthKeysCommand()
    {
        var command = new Command("uploadauthkeys", "Upload authorized_keys file");
        
        command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "authorized_keys File"));
        command.AddValidator(symbolResult =>
            symbolResult.Children.Contains("-f") ? null : "authorized_keys file is required");
        
        // Reuses UpgradeOptions, whose File and Quiet properties carry the keys file and the quiet
        // flag.
        command.Handler = CommandHandler.Create<UpgradeOptions>(
            options => new TrackerRunMethods(options.IPAddress, options.PrivateKeys)
                .RunUploadAuthKeys(options.Quiet, options.File));

        return command;
    }
}
