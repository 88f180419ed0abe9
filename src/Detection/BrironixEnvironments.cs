/*
 * Builds the environment list from the OpenEdge install. Each AppServer broker becomes one
 * environment, filled in from its parameter file and from the version file in its first PROPATH
 * folder. When neither a specified path nor DLC gives an install, the list is empty. The install's
 * version and bitness are read once per call and shared by every broker.
 */
namespace Brironix.ERPAnalyser.Detection
{
    using Core;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public static class BrironixEnvironments
    {
        // The AppServer brokers of the OpenEdge install, read anew from its files on each call.
        public static List<BrironixEnvironment> All
        {
            get
            {
                var installPath = OpenEdgeInfo.InstallPath;
                if (string.IsNullOrEmpty(installPath))
                {
                    return new List<BrironixEnvironment>();
                }

                // Reading these here, outside the per-broker lambda, reads the install's version
                // file and _progres.exe once rather than once per broker.
                var openEdgeVersion = OpenEdgeInfo.Version;
                var openEdgeIs64Bit = OpenEdgeInfo.Is64Bit;
                return AppServerInfo.Read(installPath).Select(broker =>
                {
                    // The first parameter line is the connection; later ones may hold credentials.
                    var parameterLines = (File.Exists(broker.ParameterFile) ? File.ReadAllLines(broker.ParameterFile) : new string[0])
                                            .Select(line => line.Trim()).Where(line => line != "" && !line.StartsWith("#")).ToList();
                    // Joining with spaces lets WordAfter find a flag on any line. For example, the
                    // lines "-db sql -dt MSS" and "-cpinternal UTF-8" give DBType SqlServer and
                    // IsUnicode true.
                    var parameters = string.Join(" ", parameterLines);
                    // Only the first comma-separated PROPATH entry is used, e.g. "/x/live,other"
                    // gives "/x/live/version". With no PROPATH the path is null, and
                    // File.Exists(null) is false.
                    var versionFile = string.IsNullOrEmpty(broker.ProPath) ? null : Path.Combine(broker.ProPath.Split(',')[0], "version");
                    // Every environment built here is marked pre-E10. Blank lines and lines
                    // starting with '#' are left out of DSN. Version is the first line of the
                    // version file, or empty when there is no such file or line.
                    return new BrironixEnvironment
                    {
                        EnvironmentName = broker.Name,
                        IsPreE10 = true,
                        OpenEdgeInstallPath = installPath,
                        OpenEdgeVersion = openEdgeVersion,
                        OpenEdgeIs64Bit = openEdgeIs64Bit,
                        ProPath = broker.ProPath,
                        ProPFPath = broker.ParameterFile,
                        DSN = string.Join(";", parameterLines),
                        DBType = string.Equals(Utils.WordAfter(parameters, "-dt"), "MSS", StringComparison.OrdinalIgnoreCase) ? DatabaseType.SqlServer : DatabaseType.Progress,
                        IsUnicode = string.Equals(Utils.WordAfter(parameters, "-cpinternal"), "UTF-8", StringComparison.OrdinalIgnoreCase),
                        Version = File.Exists(versionFile) ? File.ReadLines(versionFile).FirstOrDefault() ?? "" : ""
                    };
                }).ToList();
            }
        }
    }
}
