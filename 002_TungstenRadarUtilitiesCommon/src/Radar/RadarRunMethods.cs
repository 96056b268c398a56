/*
 * Adds radar-specific operations to the shared RunMethods base, all against one RadarSSHClient
 * built in the constructor. Simple commands go through the inherited Run helper, which connects,
 * makes one client call, logs an audit line on success and disconnects. File-based operations
 * repeat the RunUpgrade sequence inline: connect, log the file, wait for a Y keypress unless
 * quiet, run the client's async operation and block on it, then disconnect. Each method returns -1
 * on a failed connect, a declined prompt or a failed operation, and 0 otherwise.
 */
using System;
using System.IO;
using Tungsten.RadarUtilities.Common.Shared;

namespace Tungsten.RadarUtilities.Common.Radar
{
    public class RadarRunMethods : RunMethods<RadarSSHClient>
    {
        /// <summary>
        /// The SSH client gets its own SimpleConsoleLogger, a separate instance from the Logger the
        /// base constructor creates; both write to the same console.
        /// </summary>
        public RadarRunMethods(string ipAddress, DirectoryInfo privateKeys) : base(new RadarSSHClient(new SimpleConsoleLogger(), ipAddress, privateKeys))
        {
        }

        public int RunSetDateTime()
        {
            // Passed as a method group; Run invokes it only after Connect succeeds.
            return Run(GalvazaSSHClient.SetDateTime, "Set Date Time");
        }
        
        public int RunFieldReset()
        {
            return Run(GalvazaSSHClient.FieldReset, "Field Reset");
        }

        public int RunGoSecure(bool quiet, string allowList)
        {
            // A lambda captures quiet and allowList because Run accepts only a parameterless
            // Func<bool>.
            return Run(() => GalvazaSSHClient.GoSecure(quiet,allowList), "Go Secure");
        }

        public int RunGoDefault(bool quiet)
        {
            // Here quiet goes to the client call instead of driving a local prompt.
            return Run(() => GalvazaSSHClient.GoDefault(quiet), "Go Default");
        }

        public int RunPowerReset()
        {
            return Run(GalvazaSSHClient.PowerReset, "Power Reset");
        }

        public int RunStaringMode(bool on)
        {
            return Run(() => GalvazaSSHClient.StaringMode(on), "Staring Mode");
        }
        
        /// <summary>
        /// Same connect, prompt, upload and disconnect flow as RunUpgrade.
        /// </summary>
        public int RunDirectDriveUpgrade(bool quiet, FileInfo file)
        {
            // Starts true, but the connect result overwrites it first. A method therefore returns
            // 0 only after a successful connect followed by a successful client task.
            var result = true;
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                Logger?.Log($"Upgrading Direct Drive using [{file.Name}]");
                if (!quiet)
                {
                    Logger?.Log("Are you sure?");
                    // ReadKey(true) does not echo the key. ConsoleKey.Y matches both y and Y, and
                    // any other key leaves result false.
                    if (Console.ReadKey(true).Key != ConsoleKey.Y)
                    {
                        result = false;
                        return;
                    }
                }

                // The inner Wait keeps the outer continuation running until the client task
                // finishes, so the outer Wait covers the whole sequence.
                GalvazaSSHClient.UpgradeDirectDrive(file).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();

            }).Wait();

            // Also reached after a failed connect or a declined prompt, because those paths return
            // early from the continuation instead of throwing.
            GalvazaSSHClient.Disconnect();
            // Example: the connect succeeds, the user presses N, result becomes false, and the
            // method returns -1.
            return !result ? -1 : 0;
        }

        public int RunUpdateFpgaImage(bool quiet, FileInfo file)
        {
            var result = true;
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                // Logs only the file name, whereas the HA static data and RMAS key uploads log the
                // full path.
                Logger?.Log($"Updating FPGA File using [{file.Name}]");
                if (!quiet)
                {
                    Logger?.Log("Are you sure?");
                    if (Console.ReadKey(true).Key != ConsoleKey.Y)
                    {
                        result = false;
                        return;
                    }
                }

                GalvazaSSHClient.UpdateFPGAImage(file).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();

            }).Wait();

            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }

        public int RunHAStaticDataUpload(bool quiet, FileInfo file)
        {
            var result = true;
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                // Logs the full path, so the operator can see exactly which local file will be
                // sent.
                Logger?.Log($"Uploading HA Static Data using [{file.FullName}]");
                if (!quiet)
                {
                    Logger?.Log("Are you sure?");
                    if (Console.ReadKey(true).Key != ConsoleKey.Y)
                    {
                        result = false;
                        return;
                    }
                }

                // On a declined prompt this call is never reached, so nothing is uploaded.
                GalvazaSSHClient.UpdateHAStaticData(file).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();

            }).Wait();

            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }
        
        public int RunRMASKeyUpload(bool quiet, FileInfo file)
        {
            var result = true;
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                Logger?.Log($"Uploading RMAS Key using [{file.FullName}]");
                if (!quiet)
                {
                    Logger?.Log("Are you sure?");
                    if (Console.ReadKey(true).Key != ConsoleKey.Y)
                    {
                        result = false;
                        return;
                    }
                }

                // The client's task result becomes the method's result, so a false here gives -1.
                GalvazaSSHClient.UploadRMASKey(file).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();

            }).Wait();

            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }
        
        public int RunFlashFpga(bool quiet, FileInfo file)
        {
            var result = true;
            GalvazaSSHClient.Connect().ContinueWith(task =>
            {
                result = task.Result;
                if (!result) //Error connecting to radar
                    return;

                Logger?.Log($"Upgrading FPGA using [{file.Name}]");
                if (!quiet)
                {
                    Logger?.Log("Are you sure?");
                    if (Console.ReadKey(true).Key != ConsoleKey.Y)
                    {
                        result = false;
                        return;
                    }
                }

                // Same steps as RunUpdateFpgaImage, but this calls the client's FlashFpga instead
                // of UpdateFPGAImage.
                GalvazaSSHClient.FlashFpga(file).ContinueWith(task =>
                {
                    result = task.Result;
                }).Wait();

            }).Wait();

            GalvazaSSHClient.Disconnect();
            return !result ? -1 : 0;
        }

    }
}
