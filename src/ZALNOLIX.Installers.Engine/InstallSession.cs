/*
 * Per-install session state. It appends timestamped messages to a log file whose name is fixed
 * when the session is created, and it holds the list of change-log entries and the current install
 * plan. Errors and warnings go through the same log writer with a prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ZALNOLIX.Installers.Engine.Models;

namespace ZALNOLIX.Installers.Engine
{
    public class InstallSession
    {
        /// <summary>
        /// Static, so log writes from all sessions in the process are serialized, not only those of
        /// one instance.
        /// </summary>
        private static object _logLock = new object();
        private readonly List<ChangeLogEntry> _changeLog;
        private readonly string _logPath;

        public InstallSession(string appDataPath)
        {
            _logPath = Path.Combine(appDataPath, GetLogFileName());
            _changeLog = new List<ChangeLogEntry>();
        }

        /// <summary>
        /// Returns the live list, so callers add entries to it directly.
        /// </summary>
        public List<ChangeLogEntry> ChangeLog
        {
            get { return _changeLog; }
        }

        public void Log(string message)
        {
            WriteToLog(message);
        }

        /// <summary>
        /// Logs the exception message, followed on the next line by its stack trace.
        /// </summary>
        public void Error(Exception exception)
        {
            Error(string.Format("{0}\r\n{1}", exception.Message, exception.StackTrace));
        }

        public void Error(string errorMessage)
        {
            WriteToLog(string.Format("Error: {0}", errorMessage));
        }

        public void Warning(string message)
        {
            WriteToLog(string.Format("Warning: {0}", message));
        }

        public InstallPlan Plan { get; set; }

        public string LogPath
        {
            get { return _logPath; }
        }

        private void WriteToLog(string message)
        {
            lock (_logLock)
            {
                Debug.WriteLine(message);
                // Each line is stamped with local time when it is written; the file is created by
                // the first append.
                var messageWithTimeStamp = string.Format("[{0}] {1}", DateTime.Now, message);

                File.AppendAllText(_logPath, messageWithTimeStamp + "\r\n");
            }
        }

        /// <summary>
        /// The name is built from the local time at construction. Month, day, hour, minute and
        /// second are not zero-padded, so single-digit values appear as one digit.
        /// </summary>
        private static string GetLogFileName()
        {
            var now = DateTime.Now;
            var month = now.Month;
            var day = now.Day;
            var year = now.Year;
            var hour = now.Hour;
            var minute = now.Minute;
            var second = now.Second;
            var logfile = string.Format("ZALNOLIXInstallerLog-{0}-{1}-{2}--{3}-{4}-{5}.txt", year, month, day, hour, minute,
                second);
            return logfile;
        }

    }
}
