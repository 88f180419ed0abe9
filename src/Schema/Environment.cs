/*
 * The report section for the analysed environment: its platform details and whether it is
 * production.
 */
namespace Brironix.ERPAnalyser.Schema
{
    public class Environment
    {
        public SoftwareAndPlatform SoftwareAndPlatform { get; set; }

        public bool IsProduction { get; set; }
    }
}
