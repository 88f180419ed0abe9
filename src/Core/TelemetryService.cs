namespace Brironix.ERPAnalyser.Core
{
    using System;
    using System.Diagnostics;

    public static class TelemetryService
    {
        // Handled exceptions are only written to the trace listeners; there is no remote service.
        public static void TrackHandledException(Exception exc)
        {
            Trace.TraceError(exc.ToString());
        }
    }
}
