/*
 * Appends timestamped lines to a log file in a folder under the user's local application data,
 * creating the folder when needed and swallowing any error.
 */
using System;
using System.Globalization;
using System.IO;

namespace MD11InstallManager
{
    public static class Log
    {
        private static readonly object writeLock = new object();

        public static void Write(string message)
        {
            // Logging must never throw, it is called from inside catch blocks
            try
            {
                string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleDex Design MD-11");
                Directory.CreateDirectory(logDirectory);

                // The lock serializes appends from several threads, so each message goes in as one
                // whole line.
                lock (writeLock)
                {
                    File.AppendAllText(Path.Combine(logDirectory, "InstallManager.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
