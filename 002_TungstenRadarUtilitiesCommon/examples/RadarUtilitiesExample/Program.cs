/*
 * Builds the example's command line: three options on the root, and a radar group and a tracker
 * group filled with subcommands from the library's handler factories. Main then parses and runs
 * the arguments. Because the options belong to the root command, users give them before the group
 * and subcommand names. Main blocks on the asynchronous invocation and returns its exit code,
 * which callers such as the tests check.
 */
using System.CommandLine;
using Tungsten.RadarUtilities.Common.Radar;
using Tungsten.RadarUtilities.Common.Tracker;

namespace Tungsten.RadarUtilities.Example
{
    /// <summary>
    /// The library's example: hands the radar and tracker commands the global options that
    /// RadarOptions binds, e.g. "-i 127.0.0.1 -k keys radar boardtest --on".
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            RootCommand root = new RootCommand("Radar Utilities Example");
            root.AddOption(new Option<string>(new[] { "--ipaddress", "-i" }, "Unit IP Address"));
            // Takes a folder rather than a single key file; a folder with no key files makes the
            // commands fail.
            root.AddOption(new Option<DirectoryInfo>(new[] { "--privatekeys", "-k" }, "Folder of private keys (*.key)"));
            root.AddOption(new Option<bool>(new[] { "--quiet", "-q" }, "Do not ask before changing the unit"));

            var radar = new Command("radar", "Radar commands");
            radar.AddCommand(RadarHandlers.RadarBoardTestToggleCommand());
            radar.AddCommand(RadarHandlers.RadarStaringModeToggleCommand());
            radar.AddCommand(RadarHandlers.RadarUpgradeCommand());
            radar.AddCommand(RadarHandlers.DirectDriveUpgradeCommand());
            radar.AddCommand(RadarHandlers.UploadAuthKeysCommand());
            radar.AddCommand(RadarHandlers.FpgaFileUpdateCommand());
            radar.AddCommand(RadarHandlers.FlashFpgaCommand());
            radar.AddCommand(RadarHandlers.RadarSecureCommand());
            radar.AddCommand(RadarHandlers.RadarGetLogs());
            radar.AddCommand(RadarHandlers.HAStaticDataUploadCommand());
            radar.AddCommand(RadarHandlers.RMASKeyUploadCommand());
            root.AddCommand(radar);

            var tracker = new Command("tracker", "Tracker commands");
            tracker.AddCommand(TrackerHandlers.StressTestCommand());
            tracker.AddCommand(TrackerHandlers.TrackerUpgradeCommand());
            tracker.AddCommand(TrackerHandlers.TrackerBoardTestToggleCommand());
            tracker.AddCommand(TrackerHandlers.TrackerGetLogs());
            tracker.AddCommand(TrackerHandlers.UploadAuthKeysCommand());
            root.AddCommand(tracker);

            // Blocking on Result keeps Main synchronous, so it returns a plain int even when
            // called through reflection.
            return root.InvokeAsync(args).Result;
        }
    }
}
