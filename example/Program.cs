/*
 * Lists the environments found on this machine, then prints the XML report for one of them.
 * Arguments other than /WorkingDirectory= are taken by position: the environment name, the site id
 * and an optional OpenEdge folder. The exit code is 2 for bad usage, 1 for an unknown environment
 * and 0 on success.
 */
namespace Brironix.ERPAnalyser.Example
{
    using Detection;
    using Schema;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;
    using Startup = Brironix.ERPAnalyser.Startup.Startup;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Startup reads the /WorkingDirectory= switch itself, so it takes no position here.
            var arguments = args.Where(arg => !arg.StartsWith("/WorkingDirectory=", StringComparison.InvariantCultureIgnoreCase)).ToArray();
            // Fewer than two positional arguments exits before any initialisation, e.g. "LIVE
            // /WorkingDirectory=x" leaves only one.
            if (arguments.Length < 2)
            {
                Console.Error.WriteLine("Usage: <environment> <site id> [<OpenEdge folder>] [/WorkingDirectory=<folder>]");
                return 2;
            }

            Startup.Initialise();
            if (arguments.Length > 2)
            {
                Startup.SpecifyOpenEdgeInstallPath(arguments[2]);
            }

            foreach (var environment in BrironixEnvironments.All)
            {
                Console.WriteLine(environment.EnvironmentName);
            }

            try
            {
                // The tests show that false becomes the report's IsProduction and the empty string
                // becomes Settings.Current.DocLinkConnectionString.
                new XmlSerializer(typeof(ReportAnalysis)).Serialize(Console.Out, Startup.SelectEnvironment(arguments[0], arguments[1], false, ""));
                Console.WriteLine();
                return 0;
            }
            catch (KeyNotFoundException exc)
            {
                // An unknown name, e.g. "WS", prints "Environment WS not found." to standard
                // error.
                Console.Error.WriteLine(exc.Message);
                return 1;
            }
        }
    }
}
