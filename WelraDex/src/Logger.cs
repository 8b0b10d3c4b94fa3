/*
 * Appends timestamped, level-tagged lines or exception dumps to one log file per process in a
 * fixed ProgramData folder, and a static lock serializes writes from all threads.
 */
using System;
using System.IO;
using System.Threading;

namespace WelraDex
{
    public class Logger
    {
        /// <summary>
        /// Shared by every writer; only the write side of the lock is ever taken.
        /// </summary>
        private static ReaderWriterLockSlim _readWriteLock = new ReaderWriterLockSlim();

        public static readonly string LOG_FILES = "C:\\ProgramData\\WelraDex Revit\\Logs\\";
        /// <summary>
        /// Chosen on the first write and reused for the rest of the process.
        /// </summary>
        private static string logFile = null;

        public enum Type
        {
            DEBUG,
            INFO,
            WARN,
            ERROR,
            FATAL,
            UNKNOWN
        }

        public static void Log(string text, Logger.Type type = Type.DEBUG)
        {
            // Lines look like "[<sortable time>] WARN -- : text", and the level defaults to DEBUG.
            WriteToLog($"[{DateTime.Now.ToString("s")}] {type.ToString()} -- : " + text);
        }

        public static void Log(Exception ex, Type type = Type.DEBUG)
        {
            using var sw = new StringWriter();
            sw.WriteLine($"[{DateTime.Now.ToString("s")}] {type.ToString()} -- : ");
            sw.WriteLine(ex.ToString());
            WriteToLog(sw.ToString());
        }

        private static void WriteToLog(string text)
        {
            _readWriteLock.EnterWriteLock();
            try
            {
                using StreamWriter file = File.AppendText(CreateLogFile());
                {
                    file.WriteLine(text);
                }
            }
            finally
            {
                _readWriteLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns absolute path of the log file.
        /// </summary>
        /// <returns></returns>
        private static string CreateLogFile()
        {
            // GetDirectoryName of a path with a trailing backslash returns the Logs folder itself;
            // the call runs on every write and does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(LOG_FILES));
            if (logFile == null)
            {
                logFile = GetLogFileName();
            }
            return logFile;
        }

        private static string GetLogFileName()
        {
            // GetTempFileName adds its own dash, so names come out as "log--<time>-<pid>.log".
            return $"{LOG_FILES}{GF.GetTempFileName("log-")}.log";
        }
    }
}
