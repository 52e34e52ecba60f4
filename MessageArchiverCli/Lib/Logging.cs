using System;
using System.Diagnostics;
using System.IO;

namespace MessageArchiverCli.Lib
{
    /// <summary>
    /// Writes every line to the day's log file under the Logs folder beside the program, and to the
    /// console unless NeverWriteToConsole is set or the line is for the log file only.
    /// </summary>
    public static class Logging
    {
        private static readonly object LogLock = new object();

        private static readonly string ProcessName = Process.GetCurrentProcess().ProcessName;

        /// <summary>
        /// Lines logged as debug only are written when this is set.
        /// </summary>
        public static bool DebugMode { get; set; }

        public static bool NeverWriteToConsole { get; set; }

        public static int ErrorCount { get; private set; }

        public static string GetCurrentLogFile()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs",
                ProcessName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        }

        public static void Info(string pMessage, bool debugOnly = false, bool logFileOnly = false)
        {
            WriteLine("INFO", pMessage, debugOnly, logFileOnly);
        }

        public static void Warn(string pMessage, bool debugOnly = false, bool logFileOnly = false)
        {
            WriteLine("WARN", pMessage, debugOnly, logFileOnly);
        }

        public static void Error(string pMessage, bool debugOnly = false, bool logFileOnly = false)
        {
            WriteLine("ERROR", pMessage, debugOnly, logFileOnly);
        }

        private static void WriteLine(string pLevel, string pMessage, bool pDebugOnly, bool pLogFileOnly)
        {
            if (pDebugOnly && !DebugMode)
            {
                return;
            }
            lock (LogLock)
            {
                if (pLevel == "ERROR")
                {
                    ErrorCount++;
                }
                if (!NeverWriteToConsole && !pLogFileOnly)
                {
                    Console.WriteLine(pMessage);
                }
                string logFile = GetCurrentLogFile();
                Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{pLevel}] {pMessage}{Environment.NewLine}");
            }
        }
    }
}
