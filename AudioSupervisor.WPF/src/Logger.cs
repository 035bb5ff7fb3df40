/*
 * Appends timestamped, levelled lines to a per-day log file under the local application data
 * folder, through static methods usable from anywhere. The path is fixed once in the static
 * constructor, so a process running past midnight keeps writing to the file named for its start
 * day. Writes go through one lock, and any I/O error is swallowed so logging never throws to
 * callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace AudioSupervisor.WPF
{
    /// <summary>
    /// Service de logging pour AudioSupervisor WPF
    /// Sauvegarde les logs dans %LOCALAPPDATA%\AudioSupervisor\
    /// </summary>
    public static class Logger
    {
        private static readonly string LogFilePath;
        /// <summary>
        /// Serializes appends from threads of this process so lines don't interleave. Other
        /// processes writing the same file are not coordinated.
        /// </summary>
        private static readonly object _lock = new object();

        static Logger()
        {
            // Utiliser %LOCALAPPDATA%\AudioSupervisor\ au lieu de Program Files
            string appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioSupervisor"
            );
            // Ensures the folder exists before any append. CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(appDataFolder);

            // The date part is the process start date in yyyyMMdd form and never changes
            // afterwards.
            LogFilePath = Path.Combine(appDataFolder, $"AudioSupervisor_{DateTime.Now:yyyyMMdd}.log");
        }

        public static void Log(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    // A line looks like "[yyyy-MM-dd HH:mm:ss] [WARN] text" in local time. The
                    // level is the literal string passed in.
                    string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
                    // Each call opens, appends and closes the file, creating it on the first
                    // write.
                    File.AppendAllText(LogFilePath, logLine + Environment.NewLine);
                }
            }
            catch
            {
                // Silent fail - don't crash the app because of logging issues
            }
        }

        public static void Info(string message) => Log("INFO", message);
        public static void Warning(string message) => Log("WARN", message);
        public static void Error(string message) => Log("ERROR", message);
        /// <summary>
        /// Only the exception's Message is kept, without stack trace or inner exceptions.
        /// </summary>
        public static void Error(string message, Exception ex) => Log("ERROR", $"{message}: {ex.Message}");

        public static string GetLogFilePath() => LogFilePath;

        /// <summary>
        /// Ouvre le fichier de log
        /// </summary>
        public static void OpenLogFile()
        {
            try
            {
                // If nothing has been logged since start, the file doesn't exist yet and the call
                // does nothing.
                if (File.Exists(LogFilePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = LogFilePath,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossible d'ouvrir le fichier de log :\n\n{ex.Message}",
                    "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
