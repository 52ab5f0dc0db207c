namespace Evvinor.Interface.Device
{
    public delegate void DeviceJobEndHandler(DeviceJob job, JobInfo info);

    /// <summary>
    /// A job the host runs against the phone: it can be cancelled, and it ends with a JobInfo.
    /// </summary>
    public class DeviceJob
    {
        private volatile bool _canceled;

        public event DeviceJobEndHandler JobEnded;

        public bool IsCanceled
        {
            get { return _canceled; }
        }

        public void Cancel()
        {
            _canceled = true;
        }

        /// <summary>
        /// Ends the job as if the phone had reported it: raises JobEnded with the given result.
        /// </summary>
        public void SimulateJobEndEvent(JobInfo info)
        {
            DeviceJobEndHandler handler = JobEnded;
            if (handler != null)
            {
                handler(this, info);
            }
        }
    }
}
