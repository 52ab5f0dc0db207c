namespace Evvinor.Interface.MainUI
{
    public delegate void TaskAbortedHandler(ITaskProvider task);

    /// <summary>
    /// A task in the host's progress UI. The host implements it; setters may be called from any thread.
    /// </summary>
    public interface ITaskProvider
    {
        event TaskAbortedHandler Aborted;

        string Title { set; }
        int Max { set; }
        int Current { set; }

        void Complete();
    }
}
