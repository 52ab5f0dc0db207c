namespace Evvinor.Common.Util
{
    /// <summary>
    /// The suite's log under its old (MSC.Thunder) name: the same log as EvvinorLogger.
    /// </summary>
    public static class THNRLogger
    {
        public static void Log(string message)
        {
            EvvinorLogger.Log(message);
        }
    }
}
