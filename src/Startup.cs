/*
 * Sets up process-wide state for an analysis run and builds the report header for a chosen
 * environment. Initialise runs its steps once: it creates Settings.Current, picks and clears the
 * backup folder, creates the working and backup subfolders, extracts embedded resources and hooks
 * assembly resolution. SelectEnvironment reads that Settings.Current, so Initialise has to run
 * first. It kills leftover Progress processes, records the environment and connection string, and
 * returns a ReportAnalysis describing the software and platform. FriendlyOSName builds a Windows
 * product name from registry values read through HKLM_GetString, which yields an empty string on
 * any failure.
 */
namespace Brironix.ERPAnalyser.Startup
{
    using Core;
    using Detection;
    using Brironix.ERPAnalyser.Schema;
    using Microsoft.Win32;
    using System;
    using Environment = System.Environment;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;




    public static class Startup
    {
        private const string CirrusBackupDirectoryName = "Cirrus";        

        public static void SpecifyOpenEdgeInstallPath(string path)
        {
            OpenEdgeInfo.SpecifiedInstallPath = path;
        }

        /// <summary>
        /// Set only at the end of Initialise, so if any step throws, the next call runs the whole
        /// sequence again.
        /// </summary>
        private static bool Initialised { get; set; }

        public static void Initialise()
        {
            if (Initialised)
            {
                return;
            }

            // Must come first because SetBackupDirectory and every later step read or write
            // Settings.Current.
            Settings.Current = new Settings();
            SetBackupDirectory();
            // Cleanup removes an existing backup folder entirely rather than emptying it.
            CleanupBackupDirectory();

            if (!Directory.Exists(Settings.Current.WorkingDirectory))
            {
                Directory.CreateDirectory(Settings.Current.WorkingDirectory);
            }

            // CreateDirectory also creates missing parent folders and does nothing for existing
            // ones, so these calls succeed even though the cleanup above may have deleted the
            // parent.
            Directory.CreateDirectory(Settings.Current.BackupScriptsDirectory);
            Directory.CreateDirectory(Settings.Current.BackupLogDirectory);
            Directory.CreateDirectory(Settings.Current.BackupDataDirectory);

            Utils.ExtractEmbeddedResourceFromTypeAssembly(typeof(AppServerInfo));

            // Registered after Settings.Current exists, because the handler reads
            // WorkingDirectory.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            Initialised = true;
        }

        /// <summary>
        /// The first argument starting with "/WorkingDirectory=" in any letter case wins, so
        /// "/workingdirectory=D:\Run" gives "D:\Run". Without one, the folder is "Cirrus" under the
        /// user's temp path.
        /// </summary>
        private static void SetBackupDirectory()
        { 
            var specifiedWorkingDirectory = Environment.GetCommandLineArgs()
                                                       .FirstOrDefault(arg => arg.StartsWith("/WorkingDirectory=", StringComparison.InvariantCultureIgnoreCase));
            if (specifiedWorkingDirectory != null)
            {
                Settings.Current.BackupDirectory = specifiedWorkingDirectory.Substring("/WorkingDirectory=".Length);
            }
            else
            {
                Settings.Current.BackupDirectory = Path.Combine(Path.GetTempPath(), CirrusBackupDirectoryName);
            }
        }



        /// <summary>
        /// The runtime raises this only after its normal probing fails, and a null return leaves
        /// the load failing as before.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {

            var assName = new AssemblyName(args.Name);

            // A plain "Name" request has FullName equal to Name. Only requests that carry a
            // version, culture or key are retried from the file "Name.dll" in the working folder,
            // and if that load fails, null lets the normal resolve failure go ahead.
            if (assName.FullName != assName.Name)
            {
                var library = assName.Name + ".dll";

                Assembly assembly;
                try
                {
                    // Any exception from LoadFrom, such as a missing or unloadable file, is
                    // swallowed and treated as not found.
                    assembly = Assembly.LoadFrom(Path.Combine(Settings.Current.WorkingDirectory, library));
                }
                catch
                {
                    assembly = null;
                }
                if (assembly != null)
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches only _progres or prowin32 processes whose command line contains
        /// Working\ERPAnalyser.ini, so Progress sessions started by other tools are left running.
        /// </summary>
        private static void KillOldProgressProcesses()
        {
            foreach (Process p in Process.GetProcesses().Where(p => (p.ProcessName.Equals("_progres", StringComparison.InvariantCultureIgnoreCase)
                                                                     || p.ProcessName.Equals("prowin32", StringComparison.InvariantCultureIgnoreCase))
                                                                     && Utils.GetCommandLine(p).Contains(@"Working\ERPAnalyser.ini")))
            {
                p.Kill();
            }
        }

        /// <summary>
        /// Depth-first, so each folder is already empty when the non-recursive Delete runs.
        /// Attributes are reset to Normal first so that read-only files can be deleted.
        /// </summary>
        private static void DeleteRecursiveFolder(DirectoryInfo dirInfo)
        {
            foreach (var subDirInfo in dirInfo.GetDirectories())
            {
                DeleteRecursiveFolder(subDirInfo);
            }

            foreach (var fileInfo in dirInfo.GetFiles())
            {
                fileInfo.Attributes = FileAttributes.Normal;
                fileInfo.Delete();
            }

            dirInfo.Delete();
        }

        /// <summary>
        /// Afterwards the folder is gone if it existed and present if it did not.
        /// </summary>
        private static void CleanupBackupDirectory()
        {
            var di = new DirectoryInfo(Settings.Current.BackupDirectory);

            if (di.Exists)
            {
                DeleteRecursiveFolder(di);
            }
            else
            {
                di.Create();
            }
        }


        /// <summary>
        /// The name is matched case-insensitively and the first match is used. An unknown name
        /// throws KeyNotFoundException before any process is killed or setting changed.
        /// </summary>
        public static ReportAnalysis SelectEnvironment(string environmentName, string siteId, bool environmentIsProduction, string docLinkConnectionString)
        {
            var environment = BrironixEnvironments.All.FirstOrDefault(it => it.EnvironmentName.Equals(environmentName, StringComparison.InvariantCultureIgnoreCase));

            if (environment == null)
            {
                throw new KeyNotFoundException(string.Format("Environment {0} not found.", environmentName));
            }

            return SelectEnvironment(environment, siteId, environmentIsProduction, docLinkConnectionString);
        }


        public static ReportAnalysis SelectEnvironment(BrironixEnvironment environment, string siteId, bool environmentIsProduction, string docLinkConnectionString)
        {
            KillOldProgressProcesses();

            Settings.Current.CurrentEnvironment = environment;
            Settings.Current.DocLinkConnectionString = docLinkConnectionString;
            // Cleared for newer environments so that a path from an earlier pre-E10 selection does
            // not carry over.
            if (Settings.Current.CurrentEnvironment.IsPreE10)
            {
                Settings.Current.OpenEdgeDirectory = Settings.Current.CurrentEnvironment.OpenEdgeInstallPath;
            }
            else
            {
                Settings.Current.OpenEdgeDirectory = null;
            }

            var execAssemblyName = Assembly.GetExecutingAssembly().GetName();

            // The version string keeps only Major.Minor, so 3.2.7000.21600 reports "3.2". The
            // build date adds Build as days and Revision times two as seconds, so that version
            // gives 7000 days plus 43200 seconds (12 hours) after the base date. Pre-E10
            // environments also report OpenEdge, configuration-file, ProPath and connection
            // details. ConnectionDetails keeps only the DSN text before the first ';', so
            // "Host=db;User=x" gives "Host=db".
            var result = new ReportAnalysis
            {
                AnalysisDate = DateTime.UtcNow,
                ERPAnalyserVersion = string.Format("{0}.{1}", execAssemblyName.Version.Major, execAssemblyName.Version.Minor),
                ERPAnalyserBuildDate = new DateTime(2000, 1, 1) + new TimeSpan(execAssemblyName.Version.Build, 0, 0, execAssemblyName.Version.Revision * 2),
                ERPAnalyserType = "Brironix",
                SiteID = siteId,
                Environment = new Schema.Environment
                {
                    SoftwareAndPlatform = Settings.Current.CurrentEnvironment.IsPreE10
                                            ? new SoftwareAndPlatform
                                            {
                                                WindowsVersion = Environment.OSVersion.VersionString,
                                                AppServerName = Environment.MachineName,
                                                OpenEdgeVersion = Settings.Current.CurrentEnvironment.OpenEdgeVersion,
                                                OpenEdgeIs64Bit = Settings.Current.CurrentEnvironment.OpenEdgeIs64Bit,
                                                OperatingSystem = FriendlyOSName(),
                                                Configurationfile = Settings.Current.CurrentEnvironment.ProPFPath,
                                                ConnectionDetails = Settings.Current.CurrentEnvironment.DSN.Split(';')[0],
                                                DatabaseType = Settings.Current.CurrentEnvironment.DBType.ToString(),
                                                ProPath = Settings.Current.CurrentEnvironment.ProPath,
                                                Name = Settings.Current.CurrentEnvironment.EnvironmentName,
                                                Unicode = Settings.Current.CurrentEnvironment.IsUnicode,
                                                ProductVersion = Settings.Current.CurrentEnvironment.Version,
                                                OSUsername = WindowsIdentity.GetCurrent().Name
                                            }
                                            : new SoftwareAndPlatform
                                            {
                                                WindowsVersion = Environment.OSVersion.VersionString,
                                                AppServerName = Environment.MachineName,
                                                OperatingSystem = FriendlyOSName(),
                                                DatabaseType = Settings.Current.CurrentEnvironment.DBType.ToString(),
                                                Name = Settings.Current.CurrentEnvironment.EnvironmentName,
                                                Unicode = Settings.Current.CurrentEnvironment.IsUnicode,
                                                ProductVersion = Settings.Current.CurrentEnvironment.Version,
                                                OSUsername = WindowsIdentity.GetCurrent().Name
                                            },
                    IsProduction = environmentIsProduction
                }
            };

            // Runs on every selection, after Settings.Current holds the new environment.
            Utils.ExtractEmbeddedResourceFromTypeAssembly(typeof(Settings));
            return result;
        }

        /// <summary>
        /// Retrieves a string from Windows Registry
        /// </summary>
        /// <param name="path">Registry key</param>
        /// <param name="key">Object name as string</param>
        /// <returns>String reg value</returns>
        public static string HKLM_GetString(string path, string key)
        {
            // A missing key or value gives "". A value of a non-string type such as a DWORD makes
            // the cast throw, and that exception is sent to telemetry before "" is returned.
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key) ?? "";
                }
            }
            catch (Exception exc)
            {
                TelemetryService.TrackHandledException(exc);
                return "";
            }
        }

        /// <summary>
        /// Returns an OS Version ie Microsoft Windows XP Professional Service Pack 2
        /// </summary>
        public static string FriendlyOSName()
        {
            // A product name of "Windows 10 Pro" with no CSDVersion gives "Microsoft Windows 10
            // Pro". An empty product name gives "" even if CSDVersion is set.
            var prodName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            var csdVersion = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            if (prodName != "")
            {
                return (prodName.StartsWith("Microsoft") ? "" : "Microsoft ") + prodName + (csdVersion != "" ? " " + csdVersion : "");
            }
            return "";
        }

    }

}
