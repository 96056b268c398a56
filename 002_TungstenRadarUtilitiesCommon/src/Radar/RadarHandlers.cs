/*
 * Builds the System.CommandLine subcommands for radar operations. Each factory creates a named
 * command, adds its options and sometimes a validator, and attaches a handler. When a command
 * runs, the binder fills an options class by matching option names to property names, for example
 * --on to On and --allowlist to AllowList. The handler then builds a fresh RadarRunMethods from
 * the bound IPAddress and PrivateKeys, so every invocation opens its own SSH session. The int that
 * each Run method returns becomes the process exit code: 0 on success, -1 on failure.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using Tungsten.RadarUtilities.Common.Shared;

namespace Tungsten.RadarUtilities.Common.Radar
{

    /// <summary>
    /// Holds no state; each method returns a new, independent Command instance.
    /// </summary>
    public static class RadarHandlers
    {
        public static Command RadarBoardTestToggleCommand()
        {
            var command = new Command("boardtest")
            {
                Description = "Board Test Mode Toggle"
            };
            // --on defaults to false, so boardtest without it passes false to RunBoardTestToggle.
            command.AddOption(new Option<bool>(new[] { "--on" }, () => false, "Enabled board test mode"));
            // BoardTestToggleOptions needs a bool On property for --on to bind to it by name.
            command.Handler = CommandHandler.Create<BoardTestToggleOptions>(options =>  new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunBoardTestToggle(options.On));
            return command;
        }

        public static Command RadarStaringModeToggleCommand()
        {
            var command = new Command("staringmode")
            {
                Description = "Staring Mode Toggle"
            };
            // As with boardtest, leaving out --on sends false to RunStaringMode.
            command.AddOption(new Option<bool>(new[] { "--on" }, () => false, "Enabled staring mode"));
            command.Handler = CommandHandler.Create<StaringModeOptions>(options => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunStaringMode(options.On));
            return command;
        }
        
        public static Command RadarUpgradeCommand()
        {
            var command = new Command("upgrade")
            {
                Description = "Upgrade"
            };
            command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "Upgrade File"));
            // A validator that returns null accepts the command, and a returned string fails the
            // parse with that message, so the handler does not run unless -f is found among the
            // parsed children.
            command.AddValidator(symbolResult =>
                    symbolResult.Children.Contains("-f") ? null : "Upgrade file is required"
            );
            // Defaults to false and is passed unchanged through RunUpgrade to the client's Upgrade
            // call.
            command.AddOption(new Option<bool>(new[] { "--reboot", "-r" }, () => false, "Reboot after the upgrade"));
            // File and Reboot bind onto UpgradeOptions, while Quiet, IPAddress and PrivateKeys
            // come from its RadarOptions base. Quiet skips the confirmation prompt.
            command.Handler = CommandHandler.Create<UpgradeOptions>(options => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunUpgrade(options.Quiet, options.File, options.Reboot));
            return command;
        }

        public static Command DirectDriveUpgradeCommand()
        {
            var command = new Command("directdriveupgrade")
            {
                Description = "Direct Drive Upgrade"
            };
            command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "Upgrade File"));
            command.AddValidator(symbolResult =>
                    symbolResult.Children.Contains("-f") ? null : "Upgrade file is required"
            );
            // Reuses UpgradeOptions, but only Quiet and File are passed on. Reboot keeps its
            // default because this command has no --reboot option.
            command.Handler = CommandHandler.Create<UpgradeOptions>(options => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunDirectDriveUpgrade(options.Quiet, options.File));
            return command;
        }

        public static Command UploadAuthKeysCommand()
        {
            var command = new Command("uploadauthkeys")
            {
                Description = "Upload authorized_keys file"
            };
            command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "authorized_keys File"));
            command.AddValidator(symbolResult =>
                symbolResult.Children.Contains("-f") ? null : "authorized_keys file is required"
            );
            // Also binds through UpgradeOptions for its File property alone.
            command.Handler = CommandHandler.Create<UpgradeOptions>(options => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunUploadAuthKeys(options.Quiet, options.File));
            return command;
        }

        public static Command FpgaFileUpdateCommand()
        {
            var command = new Command("fpgafileupdate")
            {
                Description = "FPGA File Update"
            };
            command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "Update File"));
            command.AddValidator(symbolResult =>
                symbolResult.Children.Contains("-f") ? null : "Update file is required"
            );
            // fpgafileupdate and flashfpga share FPGAFileUpdateOptions but call different run
            // methods, which reach UpdateFPGAImage and FlashFpga on the client.
            command.Handler = CommandHandler.Create<FPGAFileUpdateOptions>(options => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunUpdateFpgaImage(options.Quiet, options.File));
            return command;
        }

        public static Command FlashFpgaCommand()
        {
            var command = new Command("flashfpga")
            {
                Description = "Flash FPGA"
            };
            command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "Update File"));
            command.AddValidator(symbolResult =>
                symbolResult.Children.Contains("-f") ? null : "Update file is required"
            );
            command.Handler = CommandHandler.Create<FPGAFileUpdateOptions>(options => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunFlashFpga(options.Quiet, options.File));
            return command;
        }
        
        public static Command RadarSecureCommand()
        {
            var command = new Command("gosecure")
            {
                Description = "Goto secure mode"
            };
            // The allow list is passed on as one raw string; no comma splitting happens here.
            command.AddOption(new Option<string>(new[] { "--allowlist", "-a" }, "Allow List IP Addresses comma seperated"));
            command.Handler = CommandHandler.Create<SecureOptions>(options => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunGoSecure(options.Quiet, options.AllowList));
            return command;
        }

        public static Command RadarGetLogs()
        {
            var command = new Command("getlogs")
            {
                Description = "Get Logs"
            };
            // When -d is not given, it defaults to AppContext.BaseDirectory, the folder the
            // application runs from.
            command.AddOption(new Option<DirectoryInfo>(new[] { "--directory", "-d" }, () => new DirectoryInfo(AppContext.BaseDirectory), "Output Directory"));
            command.AddValidator(symbolResult =>
                    symbolResult.Children.Contains("-d") ? null : "Output Directory is required"
            );
            // getlogs binds no quiet flag, and RunDownloadLogs asks for no confirmation.
            command.Handler = CommandHandler.Create<GetLogsOptions>((options) => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunDownloadLogs(options.Directory));
            return command;
        }
        
        public static Command HAStaticDataUploadCommand()
        {
            var command = new Command("hastaticdataupload")
            {
                Description = "HA Static Data Upload"
            };
            command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "Static Data File"));
            command.AddValidator(symbolResult =>
                symbolResult.Children.Contains("-f") ? null : "Static data file is required"
            );
            // hastaticdataupload and rmaskeyupload follow the same UpgradeOptions pattern and pass
            // only Quiet and File.
            command.Handler = CommandHandler.Create<UpgradeOptions>((options) => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunHAStaticDataUpload(options.Quiet, options.File));
            return command;
        }

        public static Command RMASKeyUploadCommand()
        {
            var command = new Command("rmaskeyupload")
            {
                Description = "RMAS Key Upload"
            };
            command.AddOption(new Option<FileInfo>(new[] { "--file", "-f" }, "RMAS Key File"));
            command.AddValidator(symbolResult =>
                symbolResult.Children.Contains("-f") ? null : "RMAS Key file is required"
            );
            command.Handler = CommandHandler.Create<UpgradeOptions>((options) => new RadarRunMethods(options.IPAddress, options.PrivateKeys).RunRMASKeyUpload(options.Quiet, options.File));
            return command;
        }

    }
}
