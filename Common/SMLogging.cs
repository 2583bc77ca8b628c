using System;

namespace SMUtilities
{
    /// <summary>
    /// The one logger of all parts: lines go to standard error; LogV only when SM_LOG_VERBOSE is set.
    /// </summary>
    public static class SMLogging
    {
        private static readonly bool sVerbose = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SM_LOG_VERBOSE"));

        public static void Log(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }

        public static void LogV(string format, params object[] args)
        {
            if (sVerbose) Log(format, args);
        }
    }
}
