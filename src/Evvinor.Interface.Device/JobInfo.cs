/*
 * Describes how a DeviceJob ended: a state, an error code, and JobInfo, which carries them with
 * the job's source, target, count and message.
 */
namespace Evvinor.Interface.Device
{
    public enum DeviceJobState
    {
        Finished = 0,
        Canceled = 1,
    }

    public enum DeviceJobError
    {
        None = 0,
        NotAllDone = 1,
    }

    /// <summary>
    /// How a DeviceJob ended.
    /// </summary>
    public class JobInfo
    {
        public DeviceJobState State;
        public DeviceJobError Error;
        public string Source;
        public string Target;
        public int Count;
        public string Message;

        /// <summary>
        /// Copies all six arguments into the public fields unchanged, null strings included; the
        /// fields stay writable afterwards.
        /// </summary>
        public JobInfo(DeviceJobState state, DeviceJobError error, string source, string target, int count, string message)
        {
            State = state;
            Error = error;
            Source = source;
            Target = target;
            Count = count;
            Message = message;
        }
    }
}
