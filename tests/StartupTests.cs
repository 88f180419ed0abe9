/*
 * xUnit tests for startup and detection. They run one at a time because they share static state:
 * Settings.Current, the specified install path, the DLC variable, trace listeners and registry
 * keys. Each test gets its own random temp folder, which Dispose deletes. Some tests start this
 * assembly as a separate mono process, where Main initialises the library with the given command
 * line. Others build a small OpenEdge install of brokers, parameter files and version files. The
 * tests use Unix paths and /bin/sh, and one writes under HKLM.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Brironix.ERPAnalyser.Tests
{
    using Core;
    using Detection;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using Xunit;
    using Startup = Brironix.ERPAnalyser.Startup.Startup;

    public class StartupTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public StartupTests()
        {
            // Every test starts with an initialised library; a second Initialise keeps the same
            // Settings.Current, as the first test checks.
            Startup.Initialise();
        }

        // Run as a program, this assembly initialises the library with its own command line.
        private static void Main()
        {
            Startup.Initialise();
        }

        public void Dispose()
        {
            // The install path is static, so it is cleared here to keep it from carrying into the
            // next test.
            OpenEdgeInfo.SpecifiedInstallPath = null;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void InitialiseWipesTheBackupRootOnceAndMakesItsFolders()
        {
            var root = Path.Combine(folder, "root");
            var stale = Path.Combine(Directory.CreateDirectory(root).FullName, "stale");
            File.WriteAllText(stale, "");
            // The file is made read-only so the check also covers wiping files like this.
            File.SetAttributes(stale, FileAttributes.ReadOnly);

            // The child process gets the root through the switch. Afterwards the stale file is
            // gone and no default Cirrus folder exists yet.
            RunProgram(string.Format("\"/WorkingDirectory={0}\"", root));
            Assert.False(File.Exists(stale) || Directory.Exists(Path.Combine(folder, "Cirrus")));
            // Without the switch the child uses a Cirrus folder under its temp directory, which
            // RunProgram points at this test's folder.
            RunProgram("");
            foreach (var backupRoot in new[] { root, Path.Combine(folder, "Cirrus") })
            {
                Assert.True(File.Exists(Path.Combine(backupRoot, "Working", "ERPAnalyser.ini")));
                Assert.All(new[] { "Scripts", "Logs", "Data" }, name => Assert.True(Directory.Exists(Path.Combine(backupRoot, name))));
            }

            var settings = Settings.Current;
            // A file added after initialisation survives a second Initialise, which also keeps the
            // same Settings object, so the wipe happens once per process.
            File.WriteAllText(stale = Path.Combine(settings.BackupDirectory, "kept"), "");
            Startup.Initialise();
            Assert.True(settings == Settings.Current && File.Exists(stale));

            // Saves version 1.0 into the working directory and then asks for version 2.0; the load
            // still finds it there, so assemblies resolve from that folder even when the requested
            // version differs.
            var resolved = new AssemblyName("Resolved") { Version = new Version(1, 0) };
            AppDomain.CurrentDomain.DefineDynamicAssembly(resolved, AssemblyBuilderAccess.Save, settings.WorkingDirectory).Save("Resolved.dll");
            Assert.Equal(Path.Combine(settings.WorkingDirectory, "Resolved.dll"), Assembly.Load("Resolved, Version=2.0.0.0").Location);
        }

        [Fact]
        public void RegistryReadsGiveStringValuesOnly()
        {
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // One string value and one int value, so both the normal read and the failed cast get
            // exercised.
            var values = new Dictionary<string, object> { { "CSDVersion", "Service Pack 1" }, { "Number", 1 } };
            var log = new StringWriter();
            // This named listener captures trace output, where handled exceptions are written.
            Trace.Listeners.Add(new TextWriterTraceListener(log, "test"));
            WithRegistryValues(key, values, () =>
            {
                // With no ProductName value FriendlyOSName gives "", and a missing key gives ""
                // too; neither writes a trace.
                Assert.Equal("", Startup.FriendlyOSName() + Startup.HKLM_GetString(key + @"\Missing", "CSDVersion"));
                Assert.Empty(log.ToString());
                // The int value gives "" and leaves an InvalidCastException in the trace, as the
                // check after the listener is removed confirms.
                Assert.Equal("", Startup.HKLM_GetString(key, "Number"));
            });
            Trace.Listeners.Remove("test");
            Assert.Contains("InvalidCastException", log.ToString());
            values.Add("ProductName", "Windows 7 Professional");
            // Once ProductName is added, it is combined with CSDVersion and a "Microsoft " prefix.
            WithRegistryValues(key, values, () => Assert.Equal("Microsoft Windows 7 Professional Service Pack 1", Startup.FriendlyOSName()));
        }

        [Fact]
        public void SelectEnvironmentReportsTheBrokerOfThatName()
        {
            Startup.SpecifyOpenEdgeInstallPath(MakeOpenEdgeInstall());

            // The name lookup ignores case, so "lIVE" selects the Live broker.
            var report = Startup.SelectEnvironment("lIVE", "SITE1", true, "Server=x");
            var platform = report.Environment.SoftwareAndPlatform;
            var built = File.GetLastWriteTime(typeof(Startup).Assembly.Location);
            // The build date must fall within the ten minutes before the assembly file's last
            // write time.
            Assert.InRange(report.ERPAnalyserBuildDate, built.AddMinutes(-10), built);
            // ConnectionDetails holds only the first kept line of live.pf, Unicode is false
            // because there is no -cpinternal, and ProductVersion is the first line of
            // live/version.
            Assert.Equal(
                new object[] { "SITE1", true, "Brironix", "1.0", "Live", folder + "/live,other", folder + "/live.pf", "-db live -S 9000", "Progress", false, "10.2B07", "ERP 9.05" },
                new object[] { report.SiteID, report.Environment.IsProduction, report.ERPAnalyserType, report.ERPAnalyserVersion, platform.Name, platform.ProPath, platform.Configurationfile, platform.ConnectionDetails, platform.DatabaseType, platform.Unicode, platform.OpenEdgeVersion, platform.ProductVersion });
            Assert.Equal(new[] { "Live", "Server=x", folder }, new[] { Settings.Current.CurrentEnvironment.EnvironmentName, Settings.Current.DocLinkConnectionString, Settings.Current.OpenEdgeDirectory });

            // -dt MSS and -cpinternal UTF-8 give SqlServer and Unicode; with no PROPATH there is
            // no version file, so ProductVersion is empty.
            platform = Startup.SelectEnvironment("Sql", "SITE1", true, "").Environment.SoftwareAndPlatform;
            Assert.Equal(new object[] { "SqlServer", true, "" }, new object[] { platform.DatabaseType, platform.Unicode, platform.ProductVersion });
            // The WS section is not an AS broker, so no environment has that name.
            Assert.Equal("Environment WS not found.", Assert.Throws<KeyNotFoundException>(() => Startup.SelectEnvironment("WS", "SITE1", true, "")).Message);
        }

        [Fact]
        public void SelectEnvironmentEndsOldClientsAndLeavesOpenEdgeOutOfAnE10Environment()
        {
            Settings.Current.OpenEdgeDirectory = folder;
            // Copying /bin/sh to _progres in the OpenEdge folder makes the started processes run
            // under that name.
            File.Copy("/bin/sh", Path.Combine(folder, "_progres"));
            // The two processes differ only in their last argument, and only the first names
            // Working\ERPAnalyser.ini. The ':' after sleep keeps sh itself running for the whole
            // sleep.
            var clients = new[] { @"'Working\ERPAnalyser.ini'", "other" }.Select(argument => Process.Start(new ProcessStartInfo(Path.Combine(folder, "_progres"), "-c 'sleep 60 >/dev/null 2>&1; :' " + argument) { UseShellExecute = false })).ToList();

            // IsPreE10 is left at its default of false, so this is an E10 environment even though
            // OpenEdge details are set.
            var platform = Startup.SelectEnvironment(new BrironixEnvironment { EnvironmentName = "E10", OpenEdgeVersion = "11.7", ProPath = "p", DSN = "d" }, "SITE1", false, "").Environment.SoftwareAndPlatform;

            // Only the client whose command line names the working ini ends within five seconds;
            // the other one is killed here.
            Assert.True(clients[0].WaitForExit(5000));
            Assert.False(clients[1].HasExited);
            clients[1].Kill();
            // For an E10 environment the OpenEdge fields of the report stay null and the OpenEdge
            // directory setting is cleared.
            Assert.Equal(new object[] { "E10", null, null, null, null, null }, new object[] { platform.Name, platform.OpenEdgeVersion, platform.ProPath, platform.ConnectionDetails, platform.Configurationfile, Settings.Current.OpenEdgeDirectory });
        }

        [Fact]
        public void OpenEdgeInstallFallsBackToDlcAndIs64BitOnlyForAnX64PEFile()
        {
            // With no specified path and no DLC there is no install, so there are no environments.
            Assert.Empty(BrironixEnvironments.All);
            Environment.SetEnvironmentVariable("DLC", MakeOpenEdgeInstall());
            // Only Live and Sql count; the bare AS section, the commented one and the WS section
            // are skipped.
            Assert.Equal(new[] { "Live", "Sql" }, BrironixEnvironments.All.Select(environment => environment.EnvironmentName));
            File.Delete(Path.Combine(folder, "properties", "ubroker.properties"));
            Assert.Empty(BrironixEnvironments.All);
            Assert.False(OpenEdgeInfo.Is64Bit);
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            // A minimal image: the int at 0x3C points to 0x40, where "PE" and two zero bytes are
            // followed by the machine field at 0x44. 0x46 bytes is just enough to read it.
            var image = new byte[0x46];
            image[0x3C] = 0x40;
            image[0x40] = (byte)'P';
            image[0x41] = (byte)'E';
            // 0x014C, the x86 machine value, gives false; 0x8664 gives true.
            foreach (var machine in new ushort[] { 0x014C, 0x8664 })
            {
                BitConverter.GetBytes(machine).CopyTo(image, 0x44);
                File.WriteAllBytes(Path.Combine(folder, "bin", "_progres.exe"), image);
                Assert.Equal(machine == 0x8664, OpenEdgeInfo.Is64Bit);
            }

            // DLC is process-wide, so it is cleared for the tests that follow.
            Environment.SetEnvironmentVariable("DLC", null);
        }

        // Two AppServer brokers, a Progress one and a Unicode SQL Server one, among sections that are not brokers.
        private string MakeOpenEdgeInstall()
        {
            // WordAfter on "Release" takes "10.2B07" from this line.
            Write("version", "OpenEdge Release 10.2B07 as of Fri Sep  7 2012\n");
            Write("live/version", "ERP 9.05\nbuild 1\n");
            // The comment line and the blank line are dropped, and "-db live -S 9000" is the first
            // line kept.
            Write("live.pf", "# live\n-db live -S 9000\n\n-U sysprogress -P secret\n");
            Write("sql.pf", "-db sql -dt MSS\n-cpinternal UTF-8\n");
            // The commented '#PROPATH=x' must not replace Live's PROPATH, and '-p x -pf ... -d'
            // checks that only the word after -pf is taken.
            Write("properties/ubroker.properties", string.Format(
                "# brokers\n[UBroker.AS]\n    PROPATH=x\n[UBroker.AS.Live]\n    PROPATH={0}/live,other\n    #PROPATH=x\n    srvrStartupParam=-p x -pf {0}/live.pf -d\n"
                + "# [UBroker.AS.Commented]\n[UBroker.WS.WS]\n[UBroker.AS.Sql]\n    srvrStartupParam=-pf {0}/sql.pf\n",
                folder));
            return folder;
        }

        private void Write(string name, string text)
        {
            var file = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private void RunProgram(string arguments)
        {
            // Runs this test assembly under mono, so its Main initialises a fresh process with
            // these arguments.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", new Uri(typeof(StartupTests).Assembly.CodeBase).LocalPath, arguments)) { UseShellExecute = false };
            // TMPDIR moves the child's temp directory, and with it the default backup root, into
            // this test's folder.
            start.EnvironmentVariables["TMPDIR"] = folder;
            Process.Start(start).WaitForExit();
        }

        // Writes the values for the check, then deletes them and the first key that was made for them.
        private static void WithRegistryValues(string path, Dictionary<string, object> values, Action check)
        {
            var names = path.Split('\\');
            // Finds the shortest prefix of the path that does not exist yet. For example, if only
            // SOFTWARE exists it is "SOFTWARE\Microsoft"; it is null when the whole key already
            // exists.
            var madeKey = Enumerable.Range(1, names.Length).Select(count => string.Join(@"\", names, 0, count)).FirstOrDefault(name => Registry.LocalMachine.OpenSubKey(name) == null);
            // CreateSubKey creates any missing levels and opens the key for writing.
            var key = Registry.LocalMachine.CreateSubKey(path);
            try
            {
                values.ToList().ForEach(value => key.SetValue(value.Key, value.Value));
                check();
            }
            finally
            {
                // This runs even if the check throws; passing false means a value that is already
                // gone causes no exception.
                values.Keys.ToList().ForEach(name => key.DeleteValue(name, false));
                key.Close();
                if (madeKey != null)
                {
                    // Deleting the topmost key that was made also removes every level beneath it.
                    Registry.LocalMachine.DeleteSubKeyTree(madeKey);
                }
            }
        }
    }
}
