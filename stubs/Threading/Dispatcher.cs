// Stand-in for WPF's System.Windows.Threading (WindowsBase), written for this project: Mono's Dispatcher.Invoke
// throws or hangs. The only caller (PCFileProvider.PreProgress) invokes on the current thread's dispatcher,
// so running the action at once, on the caller's thread, is what the call does.
namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        SystemIdle = 1,
    }

    /// <summary>
    /// A thread's dispatcher: Invoke runs the action at once, on the calling thread.
    /// </summary>
    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher _current;

        private Dispatcher()
        {
        }

        public static Dispatcher CurrentDispatcher
        {
            get { return _current ?? (_current = new Dispatcher()); }
        }

        public void Invoke(Action callback, DispatcherPriority priority)
        {
            callback();
        }
    }
}
