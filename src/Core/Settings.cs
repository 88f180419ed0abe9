/*
 * Holds process-wide settings in the static Current instance. The Working, Scripts, Logs and Data
 * paths are worked out from BackupDirectory on each read, so changing it moves all four together.
 */
namespace Brironix.ERPAnalyser.Core
{
    using Detection;
    using System.IO;

    public class Settings
    {
        public static Settings Current { get; set; }

        public string BackupDirectory { get; set; }

        /// <summary>
        /// BackupDirectory must be set before these are read, since Path.Combine throws on null.
        /// </summary>
        public string WorkingDirectory => Path.Combine(BackupDirectory, "Working");

        public string BackupScriptsDirectory => Path.Combine(BackupDirectory, "Scripts");

        public string BackupLogDirectory => Path.Combine(BackupDirectory, "Logs");

        public string BackupDataDirectory => Path.Combine(BackupDirectory, "Data");

        public BrironixEnvironment CurrentEnvironment { get; set; }

        public string DocLinkConnectionString { get; set; }

        public string OpenEdgeDirectory { get; set; }
    }
}
