/*
 * Writes each message to the console in a colour chosen by its level, then restores the default
 * colours so later output is unaffected.
 */
using System;

namespace Tungsten.RadarUtilities.Common.Shared
{
    public class SimpleConsoleLogger
    {
        public LoggingLevel MinLoggingLevel { get; set; }
        public Guid SourceId { get; set; }

        /// <summary>
        /// A null message prints an empty line; the level only picks the colour.
        /// </summary>
        public void Log(string msg, LoggingLevel level = LoggingLevel.Info)
        {
            SetLineColour(level);
            Console.WriteLine(msg ?? "");
            Console.ResetColor();
        }

        /// <summary>
        /// Error is red, Trace yellow and Audit green; any other level, such as Info, resets to the
        /// console defaults.
        /// </summary>
        private static void SetLineColour(LoggingLevel level)
        {
            switch (level)
            {
                case LoggingLevel.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case LoggingLevel.Trace:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case LoggingLevel.Audit:
                    Console.ForegroundColor = ConsoleColor.Green;
                    break;
                default:
                    Console.ResetColor();
                    break;
            }
        }
    }
}
