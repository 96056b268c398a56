/*
 * Runs an SSH.NET command and streams its standard output to a SimpleConsoleLogger while it
 * executes. ExecuteAsync starts the command and then polls every 100 ms. On each poll it checks
 * for cancellation and logs, line by line, whatever output has arrived. After completion it ends
 * the execution and drains the output once more. A cancellation request stops the remote command
 * and throws OperationCanceledException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

namespace Tungsten.RadarUtilities.Common.Shared
{
    public static class SshCommandExtensions
    {

        public static async Task ExecuteAsync(this SshCommand sshCommand, SimpleConsoleLogger logger, CancellationToken cancellationToken)
        {
            // BeginExecute returns at once, and asyncResult.IsCompleted drives the polling loop
            // below.
            var asyncResult = sshCommand.BeginExecute();
            var stdoutStreamReader = new StreamReader(sshCommand.OutputStream);
            StreamReader stderrStreamReader = null;

            while (!asyncResult.IsCompleted)
            {
                await CheckOutputAndReportProgress(sshCommand, stdoutStreamReader, stderrStreamReader, logger, cancellationToken);
                // The delay takes no token, so a cancellation request is noticed at the next poll,
                // up to about 100 ms later.
                await Task.Delay(100);
            }
            // Finishes the execution started by BeginExecute; an exception raised here ends
            // ExecuteAsync before the final drain.
            sshCommand.EndExecute(asyncResult);

            //check for any remaining text ni output once complete
            await CheckOutputAndReportProgress(sshCommand, stdoutStreamReader, stderrStreamReader, logger, cancellationToken);
        }

        private static async Task CheckOutputAndReportProgress(SshCommand sshCommand, TextReader stdoutStreamReader, TextReader stderrStreamReader, SimpleConsoleLogger logger, CancellationToken cancellationToken)
        {
            // The remote command is cancelled first and the token throws after, so
            // OperationCanceledException leaves ExecuteAsync without reaching EndExecute.
            if (cancellationToken.IsCancellationRequested)
                sshCommand.CancelAsync();

            cancellationToken.ThrowIfCancellationRequested();

            await CheckStdoutAndReportProgressAsync(stdoutStreamReader, logger);

            if (stderrStreamReader != null)
                await CheckStderrAndReportProgressAsync(stderrStreamReader, logger);
        }

        private static async Task CheckStdoutAndReportProgressAsync(TextReader stdoutStreamReader, SimpleConsoleLogger logger)
        {
            // Example: text "a\n\nb" splits into "a", "" and "b"; the empty piece is skipped, so
            // two lines are logged.
            var stdOutReadLine = await stdoutStreamReader.ReadToEndAsync();

            if (!string.IsNullOrEmpty(stdOutReadLine))
                foreach (var line in stdOutReadLine.Split('\n'))
                    if (!string.IsNullOrEmpty(line.Replace("\n", "")))
                        logger.Log(line, LoggingLevel.Info);
        }
        
        private static async Task CheckStderrAndReportProgressAsync(TextReader stderrStreamReader, SimpleConsoleLogger logger)
        {
            var errorReadLine = await stderrStreamReader.ReadToEndAsync();
            if (!string.IsNullOrEmpty(errorReadLine))
                foreach (var line in errorReadLine.Split('\n'))
                    if (!string.IsNullOrEmpty(line.Replace("\n", "")))
                        logger.Log(line, LoggingLevel.Info);
        }

    }
}
