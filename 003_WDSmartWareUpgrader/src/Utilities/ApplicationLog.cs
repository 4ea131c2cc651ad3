namespace WD_SmartWare_Upgrader.Utilities
{
    using System;
    using System.IO;

    /// <summary>
    /// The program's log: one line per event, appended to Upgrader.log in the temporary folder.
    /// </summary>
    class ApplicationLog
    {
        private static readonly ApplicationLog instance = new ApplicationLog();

        private readonly string logFile = Path.Combine(Path.GetTempPath(), "Upgrader.log");

        public static ApplicationLog Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Log an exception with the time it was caught
        /// </summary>
        public void LogEvent(Exception e)
        {
            File.AppendAllText(logFile, String.Format("{0:u} {1}{2}", DateTime.UtcNow, e, Environment.NewLine));
        }
    }
}
