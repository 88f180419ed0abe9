/*
 * Describes one detected environment: its OpenEdge install, its database connection settings, its
 * PROPATH and the ERP version it reports. BrironixEnvironments fills these in.
 */
namespace Brironix.ERPAnalyser.Detection
{
    public enum DatabaseType
    {
        Progress,
        SqlServer
    }

    public class BrironixEnvironment
    {
        public string EnvironmentName { get; set; }

        public bool IsPreE10 { get; set; }

        public string OpenEdgeInstallPath { get; set; }

        public string OpenEdgeVersion { get; set; }

        public bool OpenEdgeIs64Bit { get; set; }

        public string ProPFPath { get; set; }

        /// <summary>
        /// These are the parameter-file lines joined with ';', not a driver connection string.
        /// </summary>
        public string DSN { get; set; }

        public DatabaseType DBType { get; set; }

        public string ProPath { get; set; }

        public bool IsUnicode { get; set; }

        public string Version { get; set; }
    }
}
