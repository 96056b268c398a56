/*
 * Generic base for command runners over any GalvazaSSHClient subtype; it holds the client and a
 * console logger. The protected Run helper wraps a synchronous client call in a session: connect,
 * run, log an audit line on success, disconnect, and map the outcome to 0 or -1. Methods whose
 * client call is asynchronous, such as RunUpgrade and RunDownloadLogs, inline the same sequence by
 * chaining ContinueWith on the client's tasks and blocking with Wait. Confirmation prompts read a
 * single key and go ahead only on Y, unless quiet is set.
 */
using System;
using System.IO;

namespace Tungsten.RadarUtilities.Common.Shared
{
    /// <summary>
    /// The type parameter lets subclasses reach members of their own client type without casting.
    /// </summary>
    public class RunMethods<T> where T : GalvazaSSHClient
    {
        protected readonly SimpleConsoleLogger Logger;
        /// <summary>
        /// Named like its type constraint. Each method here connects and disconnects this one
        /// instance.
        /// </summary>
        protected readonly T GalvazaSSHClient;

        /// <summary>
        /// Protected, so only subclasses such as RadarRunMethods can create a runner, supplying the
        /// client they built.
        /// </summary>
        protected RunMethods(T galvazaSSHClient)
        {
            Logger = new SimpleConsoleLogger();
            GalvazaSSHClient = galvazaSSHClient;
        }

        public int RunReboot()
        {
            return Run(GalvazaSSHClient.Reboot, "Reboot");
        }

        public int RunHalt(bool quiet)
        {
            return Run(() =>
            {
                // With quiet set, Halt runs without asking.
                if (quiet) return GalvazaSSHClient.Halt();
                Logger.Log($"Halt, Are you sure?", LoggingLevel.Info);
                // && short-circuits, so Halt is called only after a Y key. Any other key returns
                // false, and Run then reports -1 and logs no completion line.
                return Console.ReadKey(true).Key == ConsoleKey.Y && GalvazaSSHClient.Halt();
            }, "Halt");
        }

        public int RunSystemReset(bool quiet)
        {
            return Run(() =>
            {
                if (quiet) return GalvazaSSHClient.SystemReset();
                Logger.Log($"System Reset, Are you sure?", LoggingLevel.Info);
                // Same pattern as RunHalt: SystemReset runs only on Y or when quiet is set.
                return Console.ReadKey(true).Key == ConsoleKey.Y && GalvazaSSHClient.SystemReset();
            }, "System Reset");
        }

        public int RunUpgrade(bool quiet, FileInfo file, bool reboot)
        {
            var result = true;
            // Wait blocks until the whole chain has finished, so result is final when read below.
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                // CurrentVersion is read inside the continuation, after Connect has succeeded. It
                // is shown beside the version the client derives from the upgrade file.
                Logger?.Log($"Upgrading from [{GalvazaSSHClient.CurrentVersion}] to [{GalvazaSSHClient.GetVersionFromUpgradeName(file)}]", LoggingLevel.Info);
                if (!quiet)
                {
                    Logger?.Log("Are you sure?", LoggingLevel.Info);
                    if (Console.ReadKey(true).Key != ConsoleKey.Y)
                    {
                        result = false;
                        return;
                    }
                }

                // Nothing is uploaded until the prompt above is answered with Y. reboot is passed
                // through to the client unchanged.
                GalvazaSSHClient.Upgrade(file, reboot).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();

            }).Wait();

            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }

        public int RunUploadAuthKeys(bool quiet, FileInfo file)
        {
            var result = true;
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                // Shows the full local path before the prompt, so the operator can check which
                // file will replace the keys.
                Logger?.Log($"Uploading authorized_keys file from [{file.FullName}]", LoggingLevel.Info);
                if (!quiet)
                {
                    Logger?.Log("Are you sure?", LoggingLevel.Info);
                    if (Console.ReadKey(true).Key != ConsoleKey.Y)
                    {
                        result = false;
                        return;
                    }
                }

                GalvazaSSHClient.UploadAuthKeys(file).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();

            }).Wait();

            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }

        public int RunDownloadLogs(DirectoryInfo directory)
        {
            var result = true;
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                // No prompt here: the download starts as soon as the connection is up.
                GalvazaSSHClient.DownloadLogs(directory).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();
            }).Wait();
            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }

        public int RunBoardTestToggle(bool on)
        {
            return
                Run(() =>
                {
                    return GalvazaSSHClient.ToggleBoardTest(on);
                }, "Toggle Board Test [" + (on ? "On" : "Off") + "]");
        }

        public int RunGetVersionDetails()
        {
            return Run(GalvazaSSHClient.GetVersionDetails, "Version Details");
        }

        /// <summary>
        /// Returns 0 only when both Connect and action return true. The continuation's return value
        /// is discarded, and the captured result is what is read after Wait. If the connect task
        /// faults, reading task.Result throws, and Wait passes the exception to the caller wrapped
        /// in an AggregateException.
        /// </summary>
        protected int Run(Func<bool> action, string commandName)
        {
            var result = true;

            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return result;

                result = action();
                if (result)
                    Logger.Log($"{commandName} completed sucessfully", LoggingLevel.Audit);
                return result;
            }).Wait();

            // Also runs after a failed connect, since the continuation returns early instead of
            // throwing.
            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }
    }
}
