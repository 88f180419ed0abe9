/*
 * Helpers used by startup and detection: copying an assembly's embedded resources into the working
 * directory, reading another process's command line, and finding the word that follows a flag.
 */
namespace Brironix.ERPAnalyser.Core
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;

    public static class Utils
    {
        public static void ExtractEmbeddedResourceFromTypeAssembly(Type type)
        {
            var assembly = type.Assembly;
            foreach (var name in assembly.GetManifestResourceNames())
            {
                // Each resource is written under its manifest name and overwrites any file already
                // there, so Settings.Current must be set first.
                using (var resource = assembly.GetManifestResourceStream(name))
                using (var file = File.Create(Path.Combine(Settings.Current.WorkingDirectory, name)))
                {
                    resource.CopyTo(file);
                }
            }
        }

        public static string GetCommandLine(Process process)
        {
            // Linux (Mono) keeps the arguments NUL-separated in /proc; Windows gives them through WMI.
            var procFile = string.Format("/proc/{0}/cmdline", process.Id);
            if (File.Exists(procFile))
            {
                // Only the NUL separators turn into spaces, e.g. "sh\0-c\0" reads as "sh -c " with
                // a trailing space.
                return File.ReadAllText(procFile).Replace('\0', ' ');
            }

            using (var wmiProcess = new ManagementObject(string.Format("Win32_Process.Handle=\"{0}\"", process.Id)))
            {
                // A process with no CommandLine value gives an empty string, not null.
                return (string)wmiProcess["CommandLine"] ?? "";
            }
        }

        // The whitespace-separated word that follows the first occurrence of word in text, or null.
        internal static string WordAfter(string text, string word)
        {
            // A null separator array splits on any whitespace. For example, WordAfter("-p x -pf
            // a.pf -d", "-pf") gives "a.pf", and a word that is missing or comes last gives null.
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).SkipWhile(it => it != word).Skip(1).FirstOrDefault();
        }
    }
}
