using System;
using System.Diagnostics;

namespace RALMEDEX.Utilities.Logging
{
    /// <summary>
    /// Writes one line per call through System.Diagnostics.Trace, so the program that uses the
    /// library chooses where the lines go with its trace listeners.
    /// </summary>
    public static class APILogger
    {
        public static void Log(params object[] items)
        {
            Trace.WriteLine(string.Join(" ", items));
        }

        public static void LogString(string message)
        {
            Trace.WriteLine(message);
        }

        public static void LogException(Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }
    }
}
