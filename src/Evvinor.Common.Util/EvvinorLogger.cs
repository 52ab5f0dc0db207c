using System;
using System.IO;

namespace Evvinor.Common.Util
{
    /// <summary>
    /// The suite's log: one line per call, appended to Evvinor.log in the temp folder.
    /// </summary>
    public static class EvvinorLogger
    {
        private static readonly object _lock = new object();
        public static string LogFilePath = Path.Combine(Path.GetTempPath(), "Evvinor.log");

        public static void Log(string message)
        {
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
