/*
 * Tracker SSH client on port 50022 that adds a stress test. The test refuses to start if the
 * server process is already running. Otherwise it uploads the licence and runs the OS-specific
 * stress script with streamed output. A Ctrl+C handler cancels the run, kills the processes,
 * removes the licence and signals the final wait.
 */
using Tungsten.RadarUtilities.Common.Shared;

namespace Tungsten.RadarUtilities.Common.Tracker;

public class TrackerSSHClient : GalvazaSSHClient
{
    public TrackerSSHClient(SimpleConsoleLogger logger, string ipAddress, DirectoryInfo privateKeys)
        : base(logger, ipAddress, false, privateKeys)
    {
    }

    public bool StressTest(FileInfo licence)
    {
        // grep exits 1 when nothing matches, so true means no server process was found. Because
        // ignoreError is set, an exception also counts as not running.
        if (!RunCommand("ps aux | grep SPxP127Server | grep -v grep", expectedExitStatus:1, ignoreError:true, silent:true))
        {
            Logger?.Log("Stress already running may indicate a fault has occurred", LoggingLevel.Error);
            
            RunCommand("killall SPxP127Server", ignoreError:true, silent:true);
            RunCommand("killall stress.sh", ignoreError:true, silent:true);
            
            return false;
        }
        
        // The upload result is not checked, and the script runs either way.
        UploadFile(licence, "/tmp/cp-spx.lic");
        
        var command = this.OperatingSystem == DeviceOperatingSystem.Orca 
            ? "cd /tmp && /firmware/current/apps/stress.sh" 
            : "cd /tmp && /firmware/apps/stress.sh";

        var resetEvent = new ManualResetEvent(false);
        var tokenSource = new CancellationTokenSource();

        // NOTE: Re-define Ctrl_c behaviur simply by CancelKeyPress
        // event handler.

        Console.CancelKeyPress += (_, args) =>
        {
            // Ctrl+Break keeps its default and ends the process. Ctrl+C is cancelled so that
            // cleanup can run first.
            if (args.SpecialKey == ConsoleSpecialKey.ControlBreak)
            {
                args.Cancel = false;
            }
            else
            {
                args.Cancel = true;
                
                Logger?.Log("StressTest - Cancelling", LoggingLevel.Info);
                tokenSource.Cancel();

                // Gives the cancelled command a second before the remote processes are killed.
                Task.Delay(1000).Wait();
                
                Logger?.Log("StressTest - Killing SPxP127Server", LoggingLevel.Info);
                RunCommand("killall SPxP127Server", ignoreError:true, silent:true);
                Logger?.Log("StressTest - Killing stress.sh", LoggingLevel.Info);
                RunCommand("killall stress.sh", ignoreError:true, silent:true);
                Logger?.Log("StressTest - Removing Licence", LoggingLevel.Info);
                RunCommand("rm /tmp/cp-spx.lic", ignoreError:true, silent:true);

                resetEvent.Set();
            }
        };

        var result = RunCommandWithOutput(command, tokenSource, out _, ignoreError:false);
        
        try
        {
            // Waits one second, or less if Ctrl+C has already cancelled the token.
            Task.Delay(1000, tokenSource.Token).Wait(tokenSource.Token);
        }
        catch(OperationCanceledException)
        {
        }
        
        // Gives the Ctrl+C cleanup up to 5 seconds to finish; without Ctrl+C this simply times
        // out.
        resetEvent.WaitOne( 5000);
        
        return result;
    }
}
