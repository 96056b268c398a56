/*
 * Runs the tracker stress test end to end: connect, run the test only if the connection succeeded,
 * always disconnect, and map success to 0 and failure to -1.
 */
using Tungsten.RadarUtilities.Common.Shared;

namespace Tungsten.RadarUtilities.Common.Tracker;

public class TrackerRunMethods : RunMethods<TrackerSSHClient>
{
    public TrackerRunMethods(string ipAddress, DirectoryInfo privateKeys)
        : base(new TrackerSSHClient(new SimpleConsoleLogger(), ipAddress, privateKeys))
    {
    }

    public int RunStressTest(FileInfo licence)
    {
        var overallResult = true;

        // Wait blocks until the continuation finishes, so overallResult is final before
        // Disconnect.
        GalvazaSSHClient.Connect().ContinueWith(task =>
        {
            overallResult = task.Result;

            if (!overallResult)
            {
                return;
            }
            
            overallResult = GalvazaSSHClient.StressTest(licence);
        }).Wait();

        GalvazaSSHClient.Disconnect();
        if (!overallResult)
        {
            return -1;
        }

        return 0;
    }
}
