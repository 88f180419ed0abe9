namespace Brironix.ERPAnalyser.Detection
{
    using Core;
    using System.IO;

    public static class OpenEdgeInfo
    {
        public static string SpecifiedInstallPath { get; set; }

        // DLC is OpenEdge's own name for its install folder.
        public static string InstallPath => SpecifiedInstallPath ?? System.Environment.GetEnvironmentVariable("DLC");

        // The version file reads, for example, "OpenEdge Release 10.2B07 as of ...".
        public static string Version
        {
            get
            {
                var file = Path.Combine(InstallPath, "version");
                return (File.Exists(file) ? Utils.WordAfter(File.ReadAllText(file), "Release") : null) ?? "";
            }
        }

        // True when bin/_progres.exe is a PE file built for x64 (machine field 0x8664).
        public static bool Is64Bit
        {
            get
            {
                var file = Path.Combine(InstallPath, "bin", "_progres.exe");
                if (!File.Exists(file))
                {
                    return false;
                }

                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    reader.BaseStream.Position = 0x3C;
                    reader.BaseStream.Position = reader.ReadInt32();
                    return reader.ReadUInt32() == 0x4550 && reader.ReadUInt16() == 0x8664;
                }
            }
        }
    }
}
