/*
 * Platform details of the analysed environment. The tests show DatabaseType holding the enum name
 * as text, such as "SqlServer", and an E10 environment leaving the OpenEdge, PROPATH and
 * connection fields null.
 */
namespace Brironix.ERPAnalyser.Schema
{
    public class SoftwareAndPlatform
    {
        public string WindowsVersion { get; set; }

        public string AppServerName { get; set; }

        public string OpenEdgeVersion { get; set; }

        public bool OpenEdgeIs64Bit { get; set; }

        public string OperatingSystem { get; set; }

        public string Configurationfile { get; set; }

        public string ConnectionDetails { get; set; }

        public string DatabaseType { get; set; }

        public string ProPath { get; set; }

        public string Name { get; set; }

        public bool Unicode { get; set; }

        public string ProductVersion { get; set; }

        public string OSUsername { get; set; }
    }
}
