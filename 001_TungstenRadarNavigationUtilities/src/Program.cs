/*
 * Builds a System.CommandLine command tree for a radar tool and runs it on the process arguments.
 * The root command holds the IP address and port options. Each subcommand's handler is bound to an
 * options class whose property names match its option names. Most handlers forward to static
 * methods on RadarTcpDataHandler, which do one network exchange each. The defaultconfig command
 * instead builds a six-rule NavigationConfiguration locally and writes it as JSON, in the same
 * shape that uploadconfig later reads back and sends.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Tungsten.RadarUtilities.Common.Shared;
using Tungsten.RadarNavigationUtilities.Radar;
using Tungsten.RadarNavigationUtilities.Shared;

namespace Tungsten.RadarNavigationUtilities
{
    internal static class Program
    {
        /// <summary>
        /// Blocks on the asynchronous invocation and returns its integer result as the process exit
        /// code, so a parse or validator failure shows up as a nonzero exit code.
        /// </summary>
        static int Main(string[] args)
        {
            return CreateRootCommand().InvokeAsync(args).Result;
        }

        private static RootCommand CreateRootCommand()
        {
            RootCommand root = new RootCommand("Radar Navigation Utilities Tool");
            // The default factories apply only when the option is left out. The port's UInt16 type
            // limits accepted values to 0–65535, and the parser rejects anything outside that
            // range.
            Option ipaddress = new Option<string>(new[] { "--ipaddress", "-i" }, getDefaultValue: () => new string("192.168.0.1"), description: "Radar IP Address");
            Option portNumber = new Option<System.UInt16>(new[] { "--port", "-p" }, getDefaultValue: () => 6317, description: "Radar Port");

            root.AddOption(ipaddress);
            root.AddOption(portNumber);

            // The order of registration only sets the order in which subcommands appear in help
            // output.
            root.AddCommand(AcceleromoterData());
            root.AddCommand(SetRangeGain());
            root.AddCommand(SetThreshold());
            root.AddCommand(SetBinsToOperateOn());
            root.AddCommand(NavigationAlarmData());
            root.AddCommand(CreateDefaultConfiguration());
            root.AddCommand(UploadConfiguration());
            root.AddCommand(NavigationSettingsData());
            root.AddCommand(NavigationConfiguration());
            root.AddCommand(SetNavigationConfiguration());
            root.AddCommand(SetBufferMode());

            return root;
        }

        private static Command UploadConfiguration()
        {
            var command = new Command("uploadconfig", "Upload Navigation Configuration");
            var fileOption = new Option<FileInfo>(new[] { "--file", "-f" }, "Configuration File");

            command.AddOption(fileOption);
            // A validator runs after parsing: returning a string rejects the command with that
            // message, and returning null accepts it. The file option is declared without being
            // required, so this check is what enforces -f.
            command.AddValidator(symbolResult =>
            {
                var token = symbolResult.Children.Contains("-f");
                if (token)
                {
                    return null;
                }
                else
                {
                    return "Configuration file is required";
                }
            });
            // The handler binds --file into ConfigurationOptions.File, then reads that JSON file
            // and uploads it to the radar.
            command.Handler = CommandHandler.Create<ConfigurationOptions>(RadarTcpDataHandler.UploadConfiguration);
            return command;
        }

        private static Command CreateDefaultConfiguration()
        {
            var command = new Command("defaultconfig", "Create Default Navigation Configuration");
            var fileOption = new Option<FileInfo>(new[] { "--file", "-f" }, "Configuration File");

            command.AddOption(fileOption);
            command.AddValidator(symbolResult =>
            {
                var token = symbolResult.Children.Contains("-f");
                if (token)
                {
                    return null;
                }
                else
                {
                    return "Configuration file is required";
                }
            });
            // Builds six rectangular areas, each 12 units wide from x = -6 to 6, laid end to end
            // along y from 65 to 120. Each rule's far edge is the next rule's near edge, so the
            // areas leave no gaps.
            command.Handler = CommandHandler.Create<FileInfo>((file) =>
            {
                var rule1 = new NavAreaRule()
                {
                    Id = 1,
                    Enabled = true,
                    ThresholdDelta = 0,
                };
                // Corners run (-6,65), (-6,76), (6,76), (6,65), tracing the rectangle's edge in
                // order. NavVector.ToBytes scales each coordinate by 10, giving for example (-60,
                // 650), well inside the 16-bit signed range.
                rule1.AreaToCheck.Points.Add(new NavVector(-6.0f, 65.0f));
                rule1.AreaToCheck.Points.Add(new NavVector(-6.0f, 76.0f));
                rule1.AreaToCheck.Points.Add(new NavVector(6.0f, 76.0f));
                rule1.AreaToCheck.Points.Add(new NavVector(6.0f, 65.0f));
                // These two values replace the NavAreaRule constructor defaults of 16 and 4.
                // ThresholdDelta of 0 still encodes as 0 after the ×10 scaling.
                rule1.BreakAllowance = 3;
                rule1.AllowanceCurveDecrement = 1;

                var rule2 = new NavAreaRule()
                {
                    Id = 2,
                    Enabled = true,
                    ThresholdDelta = 0,
                };
                rule2.AreaToCheck.Points.Add(new NavVector(-6.0f, 76.0f));
                rule2.AreaToCheck.Points.Add(new NavVector(-6.0f, 87.0f));
                rule2.AreaToCheck.Points.Add(new NavVector(6.0f, 87.0f));
                rule2.AreaToCheck.Points.Add(new NavVector(6.0f, 76.0f));
                rule2.BreakAllowance = 3;
                rule2.AllowanceCurveDecrement = 1;

                var rule3 = new NavAreaRule()
                {
                    Id = 3,
                    Enabled = true,
                    ThresholdDelta = 0,
                };
                rule3.AreaToCheck.Points.Add(new NavVector(-6.0f, 87.0f));
                rule3.AreaToCheck.Points.Add(new NavVector(-6.0f, 98.0f));
                rule3.AreaToCheck.Points.Add(new NavVector(6.0f, 98.0f));
                rule3.AreaToCheck.Points.Add(new NavVector(6.0f, 87.0f));
                rule3.BreakAllowance = 3;
                rule3.AllowanceCurveDecrement = 1;

                // This area is only 9 units deep (98 to 107), where rules 1–3 span 11. Setting
                // InvertBreakLogic to false here repeats the constructor default.
                var rule4 = new NavAreaRule()
                {
                    Id = 4,
                    Enabled = true,
                    InvertBreakLogic = false,
                    ThresholdDelta = 0,
                };
                rule4.AreaToCheck.Points.Add(new NavVector(-6.0f, 98.0f));
                rule4.AreaToCheck.Points.Add(new NavVector(-6.0f, 107.0f));
                rule4.AreaToCheck.Points.Add(new NavVector(6.0f, 107.0f));
                rule4.AreaToCheck.Points.Add(new NavVector(6.0f, 98.0f));
                rule4.BreakAllowance = 3;
                rule4.AllowanceCurveDecrement = 1;

                var rule5 = new NavAreaRule()
                {
                    Id = 5,
                    Enabled = true,
                    InvertBreakLogic = false,
                    ThresholdDelta = 0,
                };
                rule5.AreaToCheck.Points.Add(new NavVector(-6.0f, 107.0f));
                rule5.AreaToCheck.Points.Add(new NavVector(-6.0f, 118.0f));
                rule5.AreaToCheck.Points.Add(new NavVector(6.0f, 118.0f));
                rule5.AreaToCheck.Points.Add(new NavVector(6.0f, 107.0f));
                rule5.BreakAllowance = 3;
                rule5.AllowanceCurveDecrement = 1;

                // The last area is a 2-unit band from 118 to 120. It is the only rule with
                // InvertBreakLogic true, and it pairs a smaller BreakAllowance (2) with a larger
                // AllowanceCurveDecrement (4).
                var rule6 = new NavAreaRule()
                {
                    Id = 6,
                    Enabled = true,
                    InvertBreakLogic = true,
                    ThresholdDelta = 0,
                };
                rule6.AreaToCheck.Points.Add(new NavVector(-6.0f, 118.0f));
                rule6.AreaToCheck.Points.Add(new NavVector(-6.0f, 120.0f));
                rule6.AreaToCheck.Points.Add(new NavVector(6.0f, 120.0f));
                rule6.AreaToCheck.Points.Add(new NavVector(6.0f, 118.0f));
                rule6.BreakAllowance = 2;
                rule6.AllowanceCurveDecrement = 4;

                // create a default configuration
                var newConfiguration = new NavigationConfiguration();

                // Rules go in Id order and keep their list position when serialised. With four
                // points each, every rule encodes to 31 bytes, so the whole configuration is 1 + 6
                // × 31 = 187 bytes on the wire.
                newConfiguration.Rules.Add(rule1);
                newConfiguration.Rules.Add(rule2);
                newConfiguration.Rules.Add(rule3);
                newConfiguration.Rules.Add(rule4);
                newConfiguration.Rules.Add(rule5);
                newConfiguration.Rules.Add(rule6);

                var logger = new SimpleConsoleLogger();
                try
                {
                    logger.Log("Creating default configuration", LoggingLevel.Debug);

                    // write it to disk as JSON
                    File.WriteAllText(file.FullName, JsonSerializer.Serialize(newConfiguration, 
                        new JsonSerializerOptions()
                        {
                            WriteIndented = true
                        }));
                    logger.Log($"Created default configuration in [{file.FullName}]", LoggingLevel.Info);
                }
                catch(Exception eX)
                {
                    // The error is logged with the path and message and then rethrown, so the
                    // invocation still fails instead of reporting success.
                    logger.Log($"Error creating default configuration [{file.FullName}] [{eX.Message}]", LoggingLevel.Error);
                    throw;
                }
            });
            return command;
        }
        private static Command AcceleromoterData()
        {
            // This command declares no options of its own; its handler reads only the address and
            // port fields of Options.
            var accelerometerData = new Command("accelerometer", "Accelerometer Data") { Handler = CommandHandler.Create<Tungsten.RadarNavigationUtilities.Shared.Options>(RadarTcpDataHandler.GetAccelerometerData) };
            return accelerometerData;
        }
        private static Command NavigationAlarmData()
        {
            // The handler prints the first reply byte as an alarm bitmask, together with each
            // alarm's classification.
            var navAlarmData = new Command("navalarmdata", "Navigation Data") { Handler = CommandHandler.Create<Tungsten.RadarNavigationUtilities.Shared.Options>(RadarTcpDataHandler.GetNavigationAlarms) };
            return navAlarmData;
        }
        private static Command NavigationSettingsData()
        {
            var navAlarmData = new Command("getnavsettings", "Navigation Settings Data") { Handler = CommandHandler.Create<Tungsten.RadarNavigationUtilities.Shared.Options>(RadarTcpDataHandler.GetNavigationSettings) };
            return navAlarmData;
        }
        private static Command NavigationConfiguration()
        {
            // The handler accepts a null File and then only prints the configuration. The
            // validator here still requires -f, so in practice the file is always written.
            var command = new Command("downloadconfig", "Download Navigation Configuration");
            var fileOption = new Option<FileInfo>(new[] { "--file", "-f" }, "Configuration File");

            command.AddOption(fileOption);
            command.AddValidator(symbolResult =>
            {
                var token = symbolResult.Children.Contains("-f");
                if(token)
                {
                    return null;
                }
                else
                {
                    return "Configuration file is required";
                }
            });
            command.Handler = CommandHandler.Create<ConfigurationOptions>(RadarTcpDataHandler.GetNavigationConfiguration);
            return command;
        }
        private static Command SetRangeGain()
        {
            // Gain and offset are sent as floats. Their defaults, 1.0 and -0.345, match the
            // initializers in SetRangeOptions, and the handler prints the values the radar echoes
            // back.
            var command = new Command("setgainoffset", "Set Range Gain and Offset") { Handler = CommandHandler.Create<SetRangeOptions>(RadarTcpDataHandler.SetRange) };
            command.AddOption(new Option<float>(new[] { "--gain", "-g" }, getDefaultValue: () => 1.0f, description: "Gain"));
            command.AddOption(new Option<float>(new[] { "--offset", "-o" }, getDefaultValue: () => -0.345f, description: "Offset"));
            return command;
        }
        private static Command SetThreshold()
        {
            var command = new Command("setthreshold", "Set Threshold") { Handler = CommandHandler.Create<SetThresholdOptions>(RadarTcpDataHandler.SetThreshold) };
            // new UInt16() is zero, so leaving out -t sends a threshold of 0.
            command.AddOption(new Option<System.UInt16>(new[] { "--threshold", "-t" }, getDefaultValue: () => new System.UInt16() { }, description: "Threshold"));
            return command;
        }
        private static Command SetBinsToOperateOn()
        {
            var command = new Command("setbinoperation", "Set Bins and Min Bin to operate on") { Handler = CommandHandler.Create<SetBinOperationOptions>(RadarTcpDataHandler.SetBinsToOperateOn) };
            // Bins is a byte here (0–255), matching SetBinOperationOptions.Bins, while the minimum
            // bin is 16-bit.
            command.AddOption(new Option<System.Byte>(new[] { "--bins", "-b" }, getDefaultValue: () => 10, description: "Bins to operate on"));
            command.AddOption(new Option<System.UInt16>(new[] { "--minbin", "-m" }, getDefaultValue: () => 50, description: "Minimum bin to operate on"));
            return command;
        }

        private static Command SetNavigationConfiguration()
        {
            // Uses the same bin options as setbinoperation, but with 16-bit bins, plus a float
            // threshold defaulting to 0 and a peak limit defaulting to 10. All four values go out
            // in one request.
            var command = new Command("setnavsettings", "Set Bins and Min Bin, Threshold and Max Peaks to operate on") { Handler = CommandHandler.Create<SetNavigationSettingsOptions>(RadarTcpDataHandler.SetNavigationSettings) };
            command.AddOption(new Option<System.UInt16>(new[] { "--bins", "-b" }, getDefaultValue: () => 10, description: "Bins to operate on"));
            command.AddOption(new Option<System.UInt16>(new[] { "--minbin", "-m" }, getDefaultValue: () => 50, description: "Minimum bin to operate on"));
            command.AddOption(new Option<System.Single>(new[] { "--threshold", "-t" }, getDefaultValue: () => new System.Single() { }, description: "Threshold"));
            command.AddOption(new Option<System.UInt32>(new[] { "--maxpeaks", "-p" }, getDefaultValue: () => 10u, description: "Maximum peaks to find"));
            return command;
        }

        private static Command SetBufferMode()
        {
            var command = new Command("setbuffermode", "Set Buffer Mode") { Handler = CommandHandler.Create<Tungsten.RadarNavigationUtilities.Shared.SetBufferModeOptions>(RadarTcpDataHandler.SetBufferMode) };
            // The enum option accepts the BufferMode member names. Its default, Off, is the enum's
            // zero value.
            command.AddOption(new Option<Tungsten.RadarNavigationUtilities.Shared.BufferMode>(new[] { "--mode", "-m" }, getDefaultValue: () => Tungsten.RadarNavigationUtilities.Shared.BufferMode.Off, description: "Buffer Mode (Off, Average or Max"));
            command.AddOption(new Option<System.UInt16>(new[] { "--length", "-l" }, getDefaultValue: () => 10, description: "Buffer Length"));
            return command;
        }
    }
}
