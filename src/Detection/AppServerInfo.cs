/*
 * Parses the install's broker properties file line by line into a list of AppServer brokers. A
 * section header starts a new broker only when it is a named AS section. Any other header ends the
 * current broker, so the keys under it are ignored. Inside a broker, PROPATH is kept as written
 * and the parameter file is taken from srvrStartupParam.
 */
namespace Brironix.ERPAnalyser.Detection
{
    using Core;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    // An AppServer broker: a [UBroker.AS.<name>] section of the install's properties/ubroker.properties.
    public class AppServerInfo
    {
        public string Name { get; set; }

        public string ProPath { get; set; }

        public string ParameterFile { get; set; }

        public static List<AppServerInfo> Read(string installPath)
        {
            var brokers = new List<AppServerInfo>();
            var file = Path.Combine(installPath, "properties", "ubroker.properties");
            AppServerInfo broker = null;
            // A missing properties file gives an empty list, not an error.
            foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                // A comment line starts with '#', so it is neither a section nor one of the keys.
                var text = line.Trim();
                // Splitting at the first '=' keeps a value that itself contains '=' in one piece;
                // a line with no '=' has only pair[0].
                var pair = text.Split(new[] { '=' }, 2).Select(part => part.Trim()).ToArray();
                if (text.StartsWith("["))
                {
                    // For example, "[UBroker.AS.Live]" gives Name "Live". The bare "[UBroker.AS]"
                    // has no dot after AS, so it sets broker to null.
                    broker = text.StartsWith("[UBroker.AS.") ? new AppServerInfo { Name = text.Substring("[UBroker.AS.".Length).TrimEnd(']') } : null;
                    if (broker != null)
                    {
                        brokers.Add(broker);
                    }
                }
                else if (broker != null && pair[0] == "PROPATH")
                {
                    // If the key repeats, the later value overwrites the earlier one.
                    broker.ProPath = pair[1];
                }
                else if (broker != null && pair[0] == "srvrStartupParam")
                {
                    // ParameterFile stays null when the startup parameters have no -pf.
                    broker.ParameterFile = Utils.WordAfter(pair[1], "-pf");
                }
            }

            return brokers;
        }
    }
}
