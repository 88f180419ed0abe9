/*
 * Root of the report that the example serializes with XmlSerializer, so the names of its public
 * settable properties become the XML elements.
 */
namespace Brironix.ERPAnalyser.Schema
{
    using System;

    public class ReportAnalysis
    {
        public DateTime AnalysisDate { get; set; }

        public string ERPAnalyserVersion { get; set; }

        public DateTime ERPAnalyserBuildDate { get; set; }

        public string ERPAnalyserType { get; set; }

        public string SiteID { get; set; }

        public Environment Environment { get; set; }
    }
}
