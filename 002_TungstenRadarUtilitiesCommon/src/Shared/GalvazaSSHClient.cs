/*
 * Manages a root SSH session to a device using public-key authentication, and builds device tasks
 * on top of it: upgrade, log download, reboot, halt, system reset, board-test toggle and
 * authorized_keys replacement. Connect must come first. It opens the session and calls
 * PopulateDetails, which reads /etc/os-version to set OperatingSystem and then reads the firmware
 * version. Most tasks pick their remote paths and commands from that OperatingSystem value.
 * Commands run over the shared SshClient, while each file transfer opens its own ScpClient with
 * the same ConnectionInfo. Most public methods catch exceptions, log them and return false.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Tungsten.RadarUtilities.Common.Shared;

public abstract class GalvazaSSHClient
{
    /// <summary>
    /// Port 22 is used when the constructor's radar flag is true, and 50022 otherwise.
    /// </summary>
    private const ushort PropertyRadarSshPort = 22;
    private const ushort PropertyTrackerSshPort = 50022;

    protected readonly SimpleConsoleLogger Logger;

    /// <summary>
    /// Stays null when the key directory holds no *.key files. Connect checks this and returns
    /// false, and SSHDeviceDetails then renders as just ":".
    /// </summary>
    private readonly ConnectionInfo? _connectionInfo;
    /// <summary>
    /// Assigned only when at least one key file exists, because the constructor returns before this
    /// point otherwise.
    /// </summary>
    protected readonly SshClient Client;

    /// <summary>
    /// Set only by PopulateDetails during Connect. Upgrade, SystemReset, ToggleBoardTest,
    /// UploadAuthKeys, GetAppVersion and the tracker stress test all branch on it, so they need a
    /// prior Connect.
    /// </summary>
    protected DeviceOperatingSystem OperatingSystem { get; private set; }

    /// <summary>
    /// Holds null until PopulateDetails assigns it, despite the non-nullable type.
    /// </summary>
    public Version CurrentVersion { get; private set; } = null!;

    /// <summary>
    /// Renders as "host:port" and tags every log line with the target device.
    /// </summary>
    protected string SSHDeviceDetails => $"{_connectionInfo?.Host}:{_connectionInfo?.Port}";

    /// <summary>
    /// Every *.key file in the directory becomes its own root private-key authentication method in
    /// one ConnectionInfo. If none are found, the object is left without connection info or client.
    /// </summary>
    protected GalvazaSSHClient(SimpleConsoleLogger logger, string ipAddress, bool radar, DirectoryInfo privateKeys)
    {
        Logger = logger;

        // GetFiles throws if the directory does not exist, and nothing in the constructor catches
        // that.
        var keyFiles = privateKeys.GetFiles("*.key");

        if (keyFiles.Length <= 0)
        {
            Logger.Log($"No private keys (*.key) found in [{privateKeys.FullName}]", LoggingLevel.Info);
            return;
        }

        _connectionInfo = new ConnectionInfo(
            ipAddress, 
            radar ? PropertyRadarSshPort : PropertyTrackerSshPort,
            "root",
            keyFiles
                .Select(keyFile => new PrivateKeyAuthenticationMethod("root", new PrivateKeyFile(keyFile.OpenRead()))
                    as AuthenticationMethod).ToArray())
        {
            // Caps the connection attempt at one second, so an unreachable device makes Connect
            // fail quickly.
            Timeout = TimeSpan.FromMilliseconds(1000)
        };

        Client = new SshClient(_connectionInfo);
    }

    /// <summary>
    /// Runs the blocking SSH connect on a thread-pool task. It returns false when there is no
    /// connection info, when the session is not up afterwards, or when any step throws; exceptions
    /// are logged, not rethrown.
    /// </summary>
    public async Task<bool> Connect()
    {
        if (_connectionInfo is null)
        {
            return false;
        }
        
        var result = true;

        await Task.Run(() =>
            { 
                try
                {
                    Logger?.Log($"Connecting to [{SSHDeviceDetails}]", LoggingLevel.Info);
                                        
                    Client.Connect();
                    if (!Client.IsConnected)
                    {
                        result = false;
                    }                    

                    // Must follow Client.Connect because it reads the OS and firmware versions
                    // over the new session, and that sets OperatingSystem for every later call.
                    PopulateDetails();
                }
                catch (Exception e)
                {
                    Logger?.Log($"Connect [{SSHDeviceDetails}] - [{e.Message}]", LoggingLevel.Error);
                    result = false;
                }
            });

        return result;
    }

    /// <summary>
    /// Returns quietly when there is no client or it is not connected. Errors while disconnecting
    /// are only logged.
    /// </summary>
    public void Disconnect()
    {
        if (Client?.IsConnected != true)
        {
            return;
        }

        try
        {
            Client.Disconnect();
        }
        catch (Exception e)
        {
            Logger?.Log($"Disconnect [{SSHDeviceDetails}] - [{e.Message}]", LoggingLevel.Error);
        }
    }

    /// <summary>
    /// Steps run in strict order and stop at the first failure: copy the package to /tmp, stop the
    /// device daemons, unpack it into /tmp/upgradecontents, run the unpacked upgrade script with
    /// streamed output, and reboot only if asked and every earlier step passed.
    /// </summary>
    public async Task<bool> Upgrade(FileInfo upgradeFileInfo, bool reboot)
    {
        var overallResult = true;
        
        await Task.Run(() =>
        {
            try
            {
                overallResult = UploadFile(upgradeFileInfo, "/tmp/" + upgradeFileInfo.Name);

                if (!overallResult)
                {
                    return;                        
                }

                SshCommand? result = null;

                Logger?.Log($"Extracting [{SSHDeviceDetails}]", LoggingLevel.Info);
                
                switch (OperatingSystem)
                {
                    case DeviceOperatingSystem.Orca:
                        // The daemonshutdown exit status is not checked; only the extract command
                        // that follows decides success. The package path is single-quoted so that
                        // a file name with spaces or quotes reaches tar as one argument.
                        Client.RunCommand("/firmware/current/apps/daemonshutdown");
                        result = Client.RunCommand($"mkdir -p /tmp/upgradecontents && tar xzf {QuoteShellArgument("/tmp/" + upgradeFileInfo.Name)} -C /tmp/upgradecontents");
                        break;
                    case DeviceOperatingSystem.NavOS:
                    case DeviceOperatingSystem.NavOS64:
                        Client.RunCommand("/firmware/apps/daemonshutdown");
                        result = Client.RunCommand($"mkdir -p /tmp/upgradecontents && tar xf {QuoteShellArgument("/tmp/" + upgradeFileInfo.Name)} -C /tmp/upgradecontents");
                        break;
                }

                // With an Unknown OperatingSystem neither case runs, so result stays null. Null
                // differs from 0, so the upgrade ends here and is reported as an extract failure.
                if (result?.ExitStatus != 0)
                {
                    Logger?.Log($"Upgrade - Extract Failed [{result?.ExitStatus}]", LoggingLevel.Error);
                    overallResult = false;
                    return;
                }
                
                Logger?.Log($"Upgrading [{SSHDeviceDetails}]", LoggingLevel.Info);
                
                // Only RunCommandWithOutput's own error handler cancels this token source. The
                // script therefore runs until it exits or the SSH client reports an error.
                var source = new CancellationTokenSource();

                // subResult starts true, so the &= simply takes the script's result. Unknown OS
                // cannot reach this point because the extract check has already returned.
                var subResult = true;
                var exitStatus = 0;
                switch (OperatingSystem)
                {
                    case DeviceOperatingSystem.Orca:
                        subResult &= RunCommandWithOutput("/tmp/upgradecontents/upgrade.sh", source, out exitStatus, ignoreError: false);
                        break;
                    case DeviceOperatingSystem.NavOS:
                    case DeviceOperatingSystem.NavOS64:
                        subResult &= RunCommandWithOutput("/tmp/upgradecontents/upgrade_rootfs.sh", source, out exitStatus, ignoreError: false);
                        break;
                }

                if (!subResult)
                {
                    // exitStatus holds the script's mismatching status only when the script itself
                    // exited wrongly. After an exception or a client error it keeps its preset
                    // value of 0.
                    Logger?.Log($"Upgrade - Upgrade Failed [{exitStatus}]", LoggingLevel.Error);
                    overallResult = false;
                    return;
                }
                
                Logger?.Log($"Upgraded [{SSHDeviceDetails}]", LoggingLevel.Audit);

                if (reboot)
                {
                    // Sent with the raw client call, so the reboot's outcome is neither checked
                    // nor logged.
                    Client.RunCommand("reboot");
                }
            }
            catch (Exception e)
            {
                Logger?.Log($"Upgrade - [{e.Message}]", LoggingLevel.Error);
                overallResult = false;
            }
        });
        
        return overallResult;
    }

    /// <summary>
    /// Creates the local directory first (this does nothing if it already exists), then copies the
    /// device's /var/log tree into it over SCP. Only an exception makes the result false.
    /// </summary>
    public async Task<bool> DownloadLogs(DirectoryInfo directoryInfo)
    {
        var overallResult = true;
        
        await Task.Run(() =>
        {
            try
            {
                directoryInfo.Create();

                DownloadDirectory("/var/log", directoryInfo);
            }
            catch (Exception e)
            {
                Logger?.Log($"DownloadLogs - [{e.Message}]", LoggingLevel.Error);
                overallResult = false;
            }
        });
        
        return overallResult;
    }

    /// <summary>
    /// Both go through RunCommand, so true means exit status 0, and any exception is logged and
    /// gives false.
    /// </summary>
    public bool Reboot() => RunCommand("reboot");

    public bool Halt() => RunCommand("halt");

    /// <summary>
    /// Writes the OS-specific reset marker and reboots in one shell line; &amp;&amp; makes the
    /// reboot run only if the touch succeeded. Unknown gives false without contacting the device,
    /// and enum values not listed fall to the true branch.
    /// </summary>
    public bool SystemReset()
    {
        return OperatingSystem switch
        {
            DeviceOperatingSystem.Orca => RunCommand("touch /etc/systemreset && reboot"),
            DeviceOperatingSystem.NavOS => RunCommand("touch /systemconfig/fullsystemreset && reboot"),
            DeviceOperatingSystem.NavOS64 => RunCommand("touch /systemconfig/fullsystemreset && reboot"),
            DeviceOperatingSystem.Unknown => false,
            _ => true
        };
    }
    
    /// <summary>
    /// Passing on creates the boardtest marker file and passing off deletes it. The marker lives
    /// under /etc on Orca and under /systemconfig on NavOS. Removing a marker that is absent makes
    /// rm exit non-zero, which RunCommand reports as false.
    /// </summary>
    public bool ToggleBoardTest(bool on)
    {
        return OperatingSystem switch
        {
            DeviceOperatingSystem.Orca => RunCommand(on ? "touch /etc/boardtest" : "rm /etc/boardtest"),
            DeviceOperatingSystem.NavOS => RunCommand(on ? "touch /systemconfig/boardtest" : "rm /systemconfig/boardtest"),
            DeviceOperatingSystem.NavOS64 => RunCommand(on ? "touch /systemconfig/boardtest" : "rm /systemconfig/boardtest"),
            DeviceOperatingSystem.Unknown => false,
            _ => true
        };
    }

    /// <summary>
    /// Only logs the detected OS, OS version and firmware version at Trace level. It re-reads both
    /// versions from the device and always returns true.
    /// </summary>
    public bool GetVersionDetails()
    {
        Logger?.Log($"OS Version Details [{SSHDeviceDetails}] - OS Type [{OperatingSystem}] OS Version [{GetOSVersion()}] Firmware Version [{GetAppVersion()}]", LoggingLevel.Trace);
        return true;
    }

    /// <summary>
    /// Orca is rejected before any transfer. On NavOS the file is uploaded to /tmp, the current
    /// keys are backed up, and the new file is written over /root/.ssh/authorized_keys with cat.
    /// This replaces the contents of the existing file in place, and if the write fails the backup
    /// is written back the same way.
    /// </summary>
    public async Task<bool> UploadAuthKeys(FileInfo file)
    {
        if (OperatingSystem == DeviceOperatingSystem.Orca)
        {
            Logger.Log("Auth Upload - Is not support on this device", LoggingLevel.Info);
            return false;
        }

        var overallResult = true;
        
        await Task.Run(() =>
        {
            try
            {
                overallResult = UploadFile(file, "/tmp/authorized_keys");

                if (!overallResult)
                {
                    return;                        
                }

                SshCommand? result = null;

                Logger?.Log($"Copying [{SSHDeviceDetails}]", LoggingLevel.Info);
                
                switch (OperatingSystem)
                {
                    case DeviceOperatingSystem.Orca:
                        break;
                    case DeviceOperatingSystem.NavOS:
                    case DeviceOperatingSystem.NavOS64:
                        Client.RunCommand("cp /root/.ssh/authorized_keys /tmp/authorized_keys.bak");
                        result = Client.RunCommand("cat /tmp/authorized_keys > /root/.ssh/authorized_keys");
                        break;
                }

                // Also taken for Unknown OS: no copy ran and result is null, so the restore
                // command still runs.
                if (result?.ExitStatus != 0)
                {
                    Client.RunCommand("cat /tmp/authorized_keys.bak > /root/.ssh/authorized_keys");
                    Logger?.Log($"Auth Upload - Copy Failed [{result?.ExitStatus}] Keys Restored", LoggingLevel.Error);
                    overallResult = false;
                    return;
                }
                
                Logger?.Log($"Auth Upload - Uploaded [{SSHDeviceDetails}]", LoggingLevel.Audit);
            }
            catch (Exception e)
            {
                Logger?.Log($"Auth File - [{e.Message}]", LoggingLevel.Error);
                overallResult = false;
            }
        });
        
        return overallResult;
    }
    
    /// <summary>
    /// A mismatching exit status always returns false. ignoreError only turns thrown exceptions
    /// into true, and silent only suppresses logging. Example: with expectedExitStatus 1, a command
    /// exiting 1 returns true and one exiting 0 returns false.
    /// </summary>
    protected bool RunCommand(string command, int expectedExitStatus = 0, bool ignoreError = false, bool silent = false)
    {
        try
        {
            var result = Client.RunCommand(command);

            if (result?.ExitStatus != expectedExitStatus)
            {
                if (!silent)
                {
                    Logger?.Log($"RunCommand  [{SSHDeviceDetails}] [{command}] - Exit Code [{result?.ExitStatus}]", LoggingLevel.Error);
                }
                return false;
            }
        }
        catch (Exception e)
        {
            if (ignoreError)
            {
                return true;
            }
            
            if (!silent)
            {
                Logger?.Log($"RunCommand [{SSHDeviceDetails}] [{command}] - [{e.Message}]", LoggingLevel.Error);
            }
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Passes the logger and token to the ExecuteAsync extension and blocks until it ends or the
    /// token is cancelled. It returns false for an exit status other than expectedExitStatus (also
    /// reported through exitStatus), for a non-ignored exception, or when the client raised
    /// ErrorOccurred during the run. A cancellation with no client error returns true.
    /// </summary>
    protected bool RunCommandWithOutput(string command, CancellationTokenSource tokenSource, out int exitStatus, int expectedExitStatus = 0, bool ignoreError = false)
    {
        var errorOccurred = false;
        // Preset so callers read back expectedExitStatus whenever no mismatching status was
        // observed.
        exitStatus = expectedExitStatus;
        // The handler is removed again when this call ends, so it only cancels this call's token.
        EventHandler<ExceptionEventArgs> onError = (_, args) =>
        {
            Logger.Log($"RunCommandWithOutput - Error [{args.Exception.Message}]", LoggingLevel.Error);
            errorOccurred = true;
            tokenSource.Cancel();
        };
        
        try
        {
            Client.ErrorOccurred += onError;
            
            // Sets keep-alives every 5 seconds on the shared client; the setting stays in effect
            // for later calls too.
            Client.KeepAliveInterval = TimeSpan.FromMilliseconds(5000);
            
            var result = Client.CreateCommand(command);

            // Waiting on the same token makes Wait throw OperationCanceledException as soon as the
            // token is cancelled, and that lands in the empty catch below.
            result.ExecuteAsync(Logger, tokenSource.Token).Wait(tokenSource.Token);
            
            if (result.ExitStatus != expectedExitStatus)
            {
                Logger?.Log($"RunCommandWithOutput [{SSHDeviceDetails}] [{command}] - Exit Code [{result?.ExitStatus}]", LoggingLevel.Error);
                exitStatus = result.ExitStatus;
                return false;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            if (ignoreError)
            {
                return true;
            }
            
            Logger?.Log($"RunCommandWithOutput [{SSHDeviceDetails}] [{command}] - [{e.Message}]", LoggingLevel.Error);
            return false;
        }
        finally
        {
            Client.ErrorOccurred -= onError;
        }

        // Separates a cancellation caused by a client error, which fails here, from one triggered
        // elsewhere through the token, which falls through to true.
        if (errorOccurred)
        {
            Logger?.Log($"RunCommandWithOutput - An error has occurred whilst running", LoggingLevel.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Opens a separate SCP session with the same ConnectionInfo and uploads the file. It returns
    /// false if connecting fails, anything throws, or the client raises ErrorOccurred. The using
    /// declaration disposes the session on every path.
    /// </summary>
    protected bool UploadFile(FileInfo sourceFileInfo, string destination)
    {
        var result = true;
        
        try
        {
            using var scpClient = new ScpClient(_connectionInfo);
            
            scpClient.Connect();
            if (!scpClient.IsConnected)
            {
                return false;
            }

            // Attached after Connect, so only errors raised during the transfer clear result.
            scpClient.ErrorOccurred += (_, args) =>
            {
                Logger?.Log($"UploadFile  [{SSHDeviceDetails}] - [{args.Exception.Message}]", LoggingLevel.Error);
                result = false;
            };
            
            Logger?.Log($"Uploading [{SSHDeviceDetails}] [{sourceFileInfo.FullName}] to [{destination}]", LoggingLevel.Info);
            
            scpClient.Upload(sourceFileInfo, destination);
            
            scpClient.Disconnect();
            
            Logger?.Log($"Uploaded [{SSHDeviceDetails}] [{sourceFileInfo.FullName}] to [{destination}]", LoggingLevel.Audit);
        }
        catch (Exception e)
        {
            Logger?.Log($"UploadFile [{SSHDeviceDetails}] - [{e.Message}]", LoggingLevel.Error);
            return false;
        }

        return result;
    }

    /// <summary>
    /// Same pattern as UploadFile, but copies a remote directory into the local one.
    /// </summary>
    private bool DownloadDirectory(string filePath, DirectoryInfo directoryInfo)
    {
        var result = true;
        
        try
        {
            using var scpClient = new ScpClient(_connectionInfo);
            
            scpClient.Connect();
            if (!scpClient.IsConnected)
            {
                return false;
            }

            scpClient.ErrorOccurred += (_, args) =>
            {
                Logger?.Log($"DownloadDirectory  [{SSHDeviceDetails}] - [{args.Exception.Message}]", LoggingLevel.Error);
                result = false;
            };
            
            Logger?.Log($"Downloading [{SSHDeviceDetails}] [{filePath}]", LoggingLevel.Info);
            
            scpClient.Download(filePath, directoryInfo);
            
            scpClient.Disconnect();
            
            Logger?.Log($"Downloaded [{SSHDeviceDetails}] [{filePath}]", LoggingLevel.Audit);
        }
        catch (Exception e)
        {
            Logger?.Log($"DownloadDirectory [{SSHDeviceDetails}] - [{e.Message}]", LoggingLevel.Error);
            return false;
        }

        return result;
    }

    /// <summary>
    /// Resets OperatingSystem to Unknown before mapping, so a null version leaves it Unknown. Major
    /// 1 maps to Orca, 3 to NavOS and 4 to NavOS64; for example "3.2.1" gives NavOS, while major 2
    /// stays Unknown. CurrentVersion is read only after this because GetAppVersion picks its file
    /// path from the OS.
    /// </summary>
    private void PopulateDetails()
    {
        try
        {
            var osVersion = GetOSVersion();

            OperatingSystem = DeviceOperatingSystem.Unknown;

            if (osVersion == null)
            {
                return;
            }
            
            switch (osVersion.Major)
            {
                case 1:
                    OperatingSystem = DeviceOperatingSystem.Orca;
                    break;
                case 3:
                    OperatingSystem = DeviceOperatingSystem.NavOS;
                    break;
                case 4:
                    OperatingSystem = DeviceOperatingSystem.NavOS64;
                    break;
            }
            
            CurrentVersion = GetAppVersion()!;
        }
        catch (Exception e)
        {
            Logger?.Log($"PopulateDetails [{SSHDeviceDetails}] - [{e.Message}]", LoggingLevel.Error);
        }
    }

    /// <summary>
    /// Reconnects the shared client if needed, then parses the file text as a Version. A non-zero
    /// exit or unparseable text gives null. The reconnect sits outside the try, so its exceptions
    /// reach the caller.
    /// </summary>
    private Version? GetOSVersion()
    {
        if (!Client.IsConnected)
        {
            Client.Connect();
        }
        
        try
        {
            var result = Client.RunCommand("cat /etc/os-version");

            return result.ExitStatus != 0 ? null : new Version(result.Result);
        }
        catch (Exception e)
        {
            Logger?.Log($"GetOSVersion [{SSHDeviceDetails}] - [{e.Message}]", LoggingLevel.Error);
            return null;
        }
    }

    private Version? GetAppVersion()
    {
        if (OperatingSystem == DeviceOperatingSystem.Unknown)
        {
            return null;
        }
        
        try
        {
            SshCommand? result = null;
            
            switch (OperatingSystem)
            {
                case DeviceOperatingSystem.Orca:
                    result = Client.RunCommand("cat /firmware/current/apps/version");
                    break;
                case DeviceOperatingSystem.NavOS:
                case DeviceOperatingSystem.NavOS64:
                    result = Client.RunCommand("cat /firmware/apps/version");
                    break;
            }

            return result?.ExitStatus != 0 ? new Version(0, 0, 0, 0) : new Version(result!.Result);
        }
        catch (Exception e)
        {
            Logger?.Log($"GetAppVersion [{SSHDeviceDetails}] - [{e.Message}]", LoggingLevel.Error);
            return null;
        }
    }

    /// <summary>
    /// Takes the version from the last dash-separated part of the file name after removing .tgz and
    /// .tar. Example: "upgrade-1.4.2.tgz" splits into 2 parts, and part 1, "1.4.2.tgz", gives
    /// 1.4.2. Names with 1, 3, or 5 or more parts return null.
    /// </summary>
    public Version? GetVersionFromUpgradeName(FileSystemInfo? fileInfo)
    {
        if (fileInfo == null)
        {
            Logger?.Log($"GetVersionFromUpgradeName - fileInfo null", LoggingLevel.Error);
            return null;
        }

        var splitName = fileInfo.Name.Split('-');

        if (splitName.Length is not (2 or 4))
        {
            Logger?.Log($"GetVersionFromUpgradeName - [{fileInfo.Name}] failed to split", LoggingLevel.Error);
            return null;
        }

        var offset = splitName.Length == 2 ? 1 : 3;

        var nameCleaned = splitName[offset].Replace(".tgz", string.Empty).Replace(".tar", string.Empty);

        return Version.TryParse(nameCleaned, out var version) ? version : null;
    }

    /// <summary>
    /// Wraps the value in single quotes for a POSIX shell and turns each embedded quote into '\''
    /// (close, escaped quote, reopen). For example, a'b becomes 'a'\''b'.
    /// </summary>
    protected static string QuoteShellArgument(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
