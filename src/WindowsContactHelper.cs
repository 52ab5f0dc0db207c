/*
 * Builds one shared helper that creates a Windows contacts ContactManager on a separate
 * single-threaded-apartment thread. The first read of Instance runs the constructor, which starts
 * that thread and waits for it to finish, so contactManager is assigned by the time the
 * constructor returns if the thread completes.
 */
namespace Evvinor.Plugin.SyncProviderLib {
    #region using Directives
    using System;
    using System.Threading;
    #endregion

        public class CustomAPILoadingException : System.Exception {
            public CustomAPILoadingException(string sMessage) : base(sMessage) { }
        }



    public class WindowsContactHelper 
    {
        public static Thread _thread;


        private static object syncRoot = new Object();
        /// <summary>
        /// Volatile so that the unlocked first check reads a fully published instance.
        /// </summary>
        private static volatile WindowsContactHelper instance;


        public Microsoft.Communications.Contacts.ContactManager contactManager;

        public static WindowsContactHelper Instance {
            get {
                // Double-checked locking: once instance is set, the outer check skips the lock,
                // and the inner check stops two racing first callers from each building a helper.
                if (instance == null) {
                    lock (syncRoot) {
                        if (instance == null) 
                            instance = new WindowsContactHelper();
                    }
                }

                return instance;
            }
        }



        protected void ThreadProc() {
            if (contactManager == null)
                contactManager = new Microsoft.Communications.Contacts.ContactManager();
        }

        public WindowsContactHelper() {

            try {
                _thread = new Thread(new ThreadStart(ThreadProc));
                _thread.IsBackground = true;
                // The apartment state has to be set before Start, so ThreadProc creates the
                // manager inside an STA thread.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.TrySetApartmentState(ApartmentState.STA);
                _thread.Start();
                // Join blocks the caller until ThreadProc has finished assigning contactManager.
                _thread.Join();
            } catch (Exception) { }
        }


    }


}
