using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    /// <summary>
    /// Entry and exit tracing, driven by the "IWTrace" switch of the application's config file
    /// (system.diagnostics/switches); off unless the switch is at Verbose.
    /// </summary>
    public static class IWTrace
    {
        private static TraceSwitch _switch = new TraceSwitch("IWTrace", "Entry and exit of methods");

        /// <summary>
        /// Entry and exit both ask for Verbose, so the one switch turns them on or off together.
        /// </summary>
        public static bool IsEntryEnabled
        {
            get { return _switch.TraceVerbose; }
        }

        public static bool IsExitEnabled
        {
            get { return _switch.TraceVerbose; }
        }

        public static void Entry(MethodBase method, DateTime startTime)
        {
            Trace.WriteLine(string.Format("Entry: {0}.{1}", method.DeclaringType.FullName, method.Name));
        }

        public static void Exit(MethodBase method, DateTime endTime, DateTime startTime)
        {
            // The duration is end minus start: start 10:00:00.000 and end 10:00:00.250 write "(250
            // ms)".
            Trace.WriteLine(string.Format("Exit: {0}.{1} ({2} ms)", method.DeclaringType.FullName, method.Name, (endTime - startTime).TotalMilliseconds));
        }
    }
}
